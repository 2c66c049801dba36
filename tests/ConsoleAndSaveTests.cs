/*
 * Runs console commands on the shared test scene through TestScene.Type and asserts on the text
 * each command prints. The save checks then call SaveManager directly to zero the value in memory
 * and reload it.
 */
using Xunit;

// Issue 2's jobs through the start's scene: the console lists its commands and warns on unknown ones; the currency
// is saved between runs.
public class ConsoleAndSaveTests
{
    [Fact]
    public void Help_lists_every_cheat_command_with_its_description_and_unknown_names_warn()
    {
        TestScene.Ensure();
        string help = TestScene.Type("HELP");
        Assert.Contains("economy.addmoney — Начислить валюту: economy.addmoney <amount>", help);
        Assert.Contains("state.set — ", help);
        Assert.Contains("net.forceclient — ", help);

        // Extra arguments do not change the warning: only the unknown command name is quoted.
        Assert.Contains("Warning: [Cheat] Неизвестная команда «no.such»", TestScene.Type("no.such 1 2"));
    }

    [Fact]
    public void Currency_added_by_the_console_is_loaded_again_and_wipe_resets_it()
    {
        TestScene.Ensure();
        // Wiping first makes the currency start from zero, so adding 150 gives exactly 150
        // whatever earlier runs left in the save.
        TestScene.Type("save.wipe");
        TestScene.Type("economy.addmoney 150");
        Assert.Contains("\"currency\": 150", TestScene.Type("save.dump"));
        Assert.Contains("Использование: economy.addmoney <amount>", TestScene.Type("economy.addmoney x"));

        // Zeroing the value in memory before Load proves that the 150 comes back from storage and
        // not from memory.
        SaveManager.Instance.Current.currency = 0;
        SaveManager.Instance.Load();
        Assert.Equal(150, SaveManager.Instance.Current.currency);
        TestScene.Type("save.wipe");
        SaveManager.Instance.Load();
        Assert.Equal(0, SaveManager.Instance.Current.currency);
    }
}
