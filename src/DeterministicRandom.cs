/*
 * A seeded PCG-style 32-bit generator whose entire state is two serialized ulongs, so a copy
 * carried in GameState replays the same sequence on another host. NextUInt advances a 64-bit
 * linear congruential state and returns a permuted 32 bits of the previous state. Every other
 * method draws through NextUInt, so all callers share one stream, and results match only if calls
 * happen in the same order.
 */
using System;
using UnityEngine;

/// <summary>
/// Генератор PCG-XSH-RR с вынесенным состоянием. Класс сериализуем, чтобы состояние
/// попадало в GameState и переживало перенос между хостами.
/// </summary>
[Serializable]
public class DeterministicRandom
{
    private const ulong Multiplier = 6364136223846793005UL;
    private const ulong DefaultStream = 1442695040888963407UL;

    [SerializeField]
    private ulong state;

    [SerializeField]
    private ulong increment;

    public DeterministicRandom() : this(0, DefaultStream) {}

    public DeterministicRandom(ulong seed, ulong stream = DefaultStream)
    {
        state = 0;
        // The increment is forced odd by the shift and the OR. The stream's top bit is lost in the
        // shift, so streams that differ only in that bit give the same sequence.
        increment = (stream << 1) | 1UL;
        // The state is advanced once from zero, then the seed is added, then it is advanced again,
        // so the seed is mixed in before the first value is returned.
        NextUInt();
        state += seed;
        NextUInt();
    }

    public ulong RawState => state;
    public ulong RawIncrement => increment;

    /// <summary>
    /// The default constructor's seeding is overwritten, so the two raw fields restore the exact
    /// position in the sequence.
    /// </summary>
    public static DeterministicRandom FromRaw(ulong state, ulong increment)
    {
        var result = new DeterministicRandom();
        result.state = state;
        result.increment = increment;
        return result;
    }

    public uint NextUInt()
    {
        ulong oldState = state;
        state = oldState * Multiplier + increment;
        // The output is taken from the old state: its high bits are xor-shifted down to 32 bits,
        // then rotated right by the top 5 bits.
        uint xorShifted = (uint)(((oldState >> 18) ^ oldState) >> 27);
        int rotation = (int)(oldState >> 59);
        // The mask keeps the left shift in 0..31. When the rotation is 0 the shift is 0 and the
        // value is returned unrotated.
        return (xorShifted >> rotation) | (xorShifted << ((-rotation) & 31));
    }

    public uint NextBounded(uint bound)
    {
        if (bound == 0) return 0;
        // The threshold equals 2^32 mod bound, and draws below it are rejected so the remaining
        // values split evenly among the residues. For bound 3 the threshold is 1, so only a draw
        // of 0 is redrawn.
        uint threshold = (0U - bound) % bound;
        while (true)
        {
            uint value = NextUInt();
            if (value < threshold) continue;
            return value % bound;
        }
    }

    public int Range(int minInclusive, int maxExclusive)
    {
        if (maxExclusive <= minInclusive) return minInclusive;
        // The difference is computed in long so wide ranges do not overflow. Range(int.MinValue,
        // int.MaxValue) gives a span of 4294967295, which still fits in a uint.
        uint span = unchecked((uint)((long)maxExclusive - (long)minInclusive));
        return (int)(minInclusive + (long)NextBounded(span));
    }

    public float NextFloat()
    {
        // The top 24 bits are scaled by 2^-24, giving values in [0, 1) on exact float steps.
        return (NextUInt() >> 8) * (1f / 16777216f);
    }

    public double NextDouble()
    {
        ulong hi = NextUInt() >> 5;
        ulong lo = NextUInt() >> 6;
        // A 27-bit high part and a 26-bit low part form a 53-bit integer, which is divided by 2^53
        // for [0, 1). Each call uses two draws.
        return ((hi << 26) + lo) * (1.0 / 9007199254740992.0);
    }

    public float Range(float minInclusive, float maxExclusive)
    {
        return minInclusive + (maxExclusive - minInclusive) * NextFloat();
    }

    /// <summary>
    /// NextFloat is below 1, so a probability of 0 never succeeds and a probability of 1 or more
    /// always does.
    /// </summary>
    public bool Chance(float probability) => NextFloat() < probability;

    /// <summary>
    /// The copy carries both fields and continues the same sequence independently of the original.
    /// </summary>
    public DeterministicRandom Clone() => (DeterministicRandom)MemberwiseClone();
}
