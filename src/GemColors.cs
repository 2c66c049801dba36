/*
 * Maps the game's gem colors to Russian display names and Unity colors, parses typed text into a
 * color, and summarizes a bag's contents. The All array fixes the order used for numeric parsing,
 * for Describe's output and for DefaultForIndex.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GemColors
{
    /// <summary>
    /// Order matters here: TryParse treats "1" as the first entry, and Describe lists colors in
    /// this order.
    /// </summary>
    public static readonly GameColor[] All =
    {
        GameColor.Red,
        GameColor.Blue,
        GameColor.Yellow,
        GameColor.Purple
    };

    public static string Name(GameColor color)
    {
        switch (color)
        {
            case GameColor.Red: return "красный";
            case GameColor.Blue: return "тёмно-синий";
            case GameColor.Yellow: return "жёлтый";
            case GameColor.Purple: return "пурпурный";
            // Any value outside the four colors, including None, gets a placeholder name.
            default: return "нет";
        }
    }

    public static Color ToColor(GameColor color)
    {
        switch (color)
        {
            case GameColor.Red: return new Color(0.85f, 0.08f, 0.08f);
            case GameColor.Blue: return new Color(0.08f, 0.14f, 0.55f);
            case GameColor.Yellow: return new Color(0.95f, 0.78f, 0.08f);
            case GameColor.Purple: return new Color(0.62f, 0.12f, 0.75f);
            default: return Color.gray;
        }
    }

    public static bool TryParse(string text, out GameColor color)
    {
        color = GameColor.None;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        string normalized = text.Trim().ToLowerInvariant();
        // Numbers are one-based: "1" gives Red and "4" gives Purple. "0" or "5" fall through to
        // the name checks and end up returning false.
        if (int.TryParse(normalized, out int oneBased)
            && oneBased >= 1
            && oneBased <= All.Length)
        {
            color = All[oneBased - 1];
            return true;
        }

        foreach (GameColor value in All)
        {
            // Accepts either the enum name, such as "red", or the exact display name returned by
            // Name.
            if (normalized == value.ToString().ToLowerInvariant() || normalized == Name(value))
            {
                color = value;
                return true;
            }
        }

        // Final fallback for short prefixes and alternate spellings. Anything unmatched yields
        // None, which makes the method return false.
        color = normalized switch
        {
            "к" or "красн" or "red" => GameColor.Red,
            "с" or "синий" or "тёмно-синий" or "темно-синий" or "blue" or "navy" => GameColor.Blue,
            "ж" or "жёлт" or "желтый" or "yellow" => GameColor.Yellow,
            "п" or "пурпур" or "фиолетовый" or "purple" => GameColor.Purple,
            _ => GameColor.None
        };

        return color != GameColor.None;
    }

    public static string Describe(IEnumerable<GameColor> gems)
    {
        // Copies the sequence so it is enumerated only once before the per-color counting.
        List<GameColor> bag = new List<GameColor>(gems);
        if (bag.Count == 0)
            return "пусто";

        List<string> parts = new List<string>();
        // Counts each color in All order, so [Blue, Red, Blue] becomes "красный ×1, тёмно-синий
        // ×2". Values not in All are skipped.
        foreach (GameColor color in All)
        {
            int count = 0;
            foreach (GameColor item in bag)
            {
                if (item == color)
                    count++;
            }
            if (count > 0)
                parts.Add($"{Name(color)} ×{count}");
        }

        return string.Join(", ", parts);
    }

    public static GameColor DefaultForIndex(int index)
    {
        // Wraps any index onto the palette: 5 gives Blue, and -2 gives Yellow.
        return All[Math.Abs(index) % All.Length];
    }
}
