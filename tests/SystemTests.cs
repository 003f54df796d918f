/*
 * Checks effects outside the window: the current user's Run registry value for launch at login,
 * and the saved language and its use at the next start. It also checks which folders and web
 * address are handed to programs found on PATH.
 */
using BooomKeys.Windows;
using Xunit;

public class SystemTests
{
    [Fact]
    public void Launch_at_login_writes_and_removes_the_Run_value()
    {
        App.Fresh();
        using var app = new App();
        // A fresh start with default settings must already have written the Run value.
        Assert.NotNull(App.Run);
        app.Do(() => app.Find<CheckBox>("Launch BooomKeys at Windows login").Checked = false);
        Assert.Null(App.Run);
        Assert.Contains("\"LaunchAtLogin\": false", App.Settings);
        app.Do(() => app.Find<CheckBox>("Launch BooomKeys at Windows login").Checked = true);
        Assert.NotNull(App.Run);
        Assert.Contains("\"LaunchAtLogin\": true", App.Settings);
    }

    [Fact]
    public void A_chosen_language_is_saved_noticed_and_used_at_the_next_start()
    {
        App.Fresh();
        using (var app = new App())
        {
            // The language box is the one with eight items, listed in enum order, so German is
            // index 7 and is saved as 7.
            app.Do(() => app.Find<ComboBox>(x => x.Items.Count == 8).SelectedIndex = (int)UiLanguage.German);
            // Changing the language opens one window, titled BooomKeys, which App answers.
            Assert.Equal(["BooomKeys"], app.Shown);
            Assert.Contains("\"Language\": 7", App.Settings);
        }
        // The next start must show the General tab under its German title.
        using (var app = new App()) Assert.NotNull(app.Find<TabPage>("Allgemein"));
    }

    [Fact]
    public void Folders_and_the_website_are_handed_to_the_shell()
    {
        App.Fresh();
        // Stand-ins for Explorer and the browser that note what they were started for.
        var bin = Path.Combine(App.Home, "bin");
        var log = Path.Combine(bin, "opened");
        Directory.CreateDirectory(Path.Combine(bin, "https:"));
        foreach (var name in new[] { "explorer.exe", "https:/www.typing-sounds.example" })
        {
            // Each script appends its own path and first argument to the log, which the asserts
            // below match.
            File.WriteAllText(Path.Combine(bin, name), $"#!/bin/sh\necho $0 $1 >> {log}\n");
            System.Diagnostics.Process.Start("chmod", $"+x \"{Path.Combine(bin, name)}\"")!.WaitForExit();
        }
        // bin goes first on PATH so these scripts are found before any others of the same name.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        using var app = new App();
        app.Click("Open pack folder");
        app.Click("Open BooomKeys data folder");
        app.Click("Open BooomKeys website");
        // Gives the started scripts time to write their lines.
        Thread.Sleep(1000);
        var opened = File.ReadAllLines(log);
        Assert.Contains($"{bin}/explorer.exe {App.Data}/Soundpacks", opened);
        Assert.Contains($"{bin}/explorer.exe {App.Data}", opened);
        Assert.Contains(opened, x => x.EndsWith("www.typing-sounds.example"));
    }
}
