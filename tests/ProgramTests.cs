/*
 * Checks the main window's tabs, and that it stays silent with no packs installed. A second launch
 * must return at once and show the hidden window. Closing hides to the tray unless that option is
 * off, in which case the program ends.
 */
using Xunit;

public class ProgramTests
{
    [Fact]
    public void Starts_with_six_tabs_silent_without_packs_and_a_second_launch_shows_the_window()
    {
        App.Fresh();
        using var app = new App();
        Assert.Equal(["General", "Sound", "Sound packs", "Shortcuts", "Tools", "Language"], app.Get(() => app.Find<TabControl>(_ => true).TabPages.Cast<TabPage>().Select(x => x.Text).ToArray()));
        Assert.NotNull(app.Find<Label>("No sound packs installed"));
        // A maximum of 0 means no sample above silence reached the output file.
        Assert.Equal(0, App.Sound(() => App.Keys("a")).Max());
        app.Do(app.Form.Hide);
        // The second run of Main must finish within 5 s instead of opening another window.
        Assert.True(app.Start().Join(5000));
        Thread.Sleep(1500);
        Assert.True(app.Get(() => app.Form.Visible));
        app.Quit();
    }

    [Fact]
    public void Closing_hides_to_the_tray_and_ends_the_program_when_that_is_off()
    {
        App.Fresh();
        using var app = new App();
        app.Do(app.Form.Close);
        Thread.Sleep(500);
        Assert.False(app.Get(() => app.Form.Visible));
        app.Menu("Open BooomKeys");
        Assert.True(app.Get(() => app.Form.Visible));
        app.Do(() => app.Find<CheckBox>("Keep running in the system tray when closed").Checked = false);
        Assert.Contains("\"MinimizeToTray\": false", App.Settings);
        app.Do(app.Form.Close);
        app.Ended();
    }
}
