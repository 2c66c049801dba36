using UnityEngine;
using Xunit;

// Issue 2's jobs: the console lists its commands and warns on unknown ones; the currency is saved between runs.
public class ConsoleAndSaveTests
{
    [Fact]
    public void Help_lists_every_cheat_command_with_its_description_and_unknown_names_warn()
    {
        var console = new GameObject("console").AddComponent<CheatConsole>();

        string help = TestSetup.Output(() => console.Execute("HELP"));
        Assert.Contains("economy.addmoney — Начислить валюту: economy.addmoney <amount>", help);
        Assert.Contains("state.set — ", help);
        Assert.Contains("net.forceclient — ", help);

        Assert.Contains("Warning: [Cheat] Неизвестная команда «no.such»",
            TestSetup.Output(() => console.Execute("no.such 1 2")));
        TestSetup.Destroy(console.gameObject);
    }

    [Fact]
    public void Currency_added_by_the_console_survives_a_new_save_manager_and_wipe_resets_it()
    {
        var console = new GameObject("console").AddComponent<CheatConsole>();
        var first = new GameObject("save").AddComponent<SaveManager>();
        console.Execute("save.wipe");
        console.Execute("economy.addmoney 150");
        Assert.Contains("\"currency\": 150", TestSetup.Output(() => console.Execute("save.dump")));
        Assert.Contains("Использование: economy.addmoney <amount>",
            TestSetup.Output(() => console.Execute("economy.addmoney x")));

        TestSetup.Destroy(first.gameObject);
        var second = new GameObject("save").AddComponent<SaveManager>();
        Assert.Equal(150, second.Current.currency);
        console.Execute("save.wipe");
        Assert.Equal(0, SaveManager.Instance.Current.currency);
        TestSetup.Destroy(second.gameObject, console.gameObject);
    }
}
