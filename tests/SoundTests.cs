/*
 * Plays the installed test pack through real key presses and reads the samples that reach the
 * output file. It checks per-key and default sounds, that a new key cuts the one playing, the
 * three ways to pause and enable, and the saved volume and pitch.
 */
using Xunit;

public class SoundTests
{
    /// <summary>The default volume, 80 %, scaled by 0.62.</summary>
    const float Gain = 0.8f * 0.62f;

    [Fact]
    public void Keys_play_their_own_sound_or_default_and_a_second_key_cuts_the_first()
    {
        App.Fresh();
        using var app = new App(App.Pack("clicky", "Clicky", 1));
        // "x" has no sound of its own, so default's 0.25 plays, while "a" plays its own 0.5. Both
        // are scaled by Gain and compared to 3 decimals.
        Assert.Equal(0.25f * Gain, App.Sound(() => App.Keys("x")).Max(), 3);
        Assert.Equal(0.5f * Gain, App.Sound(() => App.Keys("a")).Max(), 3);
        // Lets the one-second "a" sound finish before the next capture.
        Thread.Sleep(500);
        // Uncut, both voices would sound together for the 0.1 s of "default".
        var both = App.Sound(() => { App.Keys("a"); Thread.Sleep(200); App.Keys("x"); });
        // Together 0.5 + 0.25 = 0.75 lies above the 0.74 threshold, while either voice alone lies
        // below it.
        Assert.InRange(both.Count(x => x > 0.74f * Gain), 0, 200);
        app.Do(() => app.Find<CheckBox>("Enable keyboard sounds").Checked = false);
        Assert.Equal(0, App.Sound(() => App.Keys("a")).Max());
    }

    [Fact]
    public void Sounds_are_paused_and_enabled_from_the_box_the_tray_and_Ctrl_Alt_B()
    {
        App.Fresh();
        using var app = new App(App.Pack("clicky", "Clicky"));
        app.Do(() => app.Find<CheckBox>("Enable keyboard sounds").Checked = false);
        Assert.Contains("\"Enabled\": false", App.Settings);
        Assert.Equal("Paused · installed 1", app.Find<Label>(x => x.Text.EndsWith("installed 1")).Text);
        Assert.Equal("BooomKeys · Paused", app.Get(() => app.Tray.Text));
        app.Menu("Enable/Pause sounds");
        Assert.Contains("\"Enabled\": true", App.Settings);
        // The global shortcut must flip the saved state back to false and uncheck the box. The
        // wait gives the program time to act.
        App.Keys("ctrl+alt+b");
        Thread.Sleep(1000);
        Assert.Contains("\"Enabled\": false", App.Settings);
        Assert.False(app.Get(() => app.Find<CheckBox>("Enable keyboard sounds").Checked));
    }

    [Fact]
    public void Volume_and_pitch_are_saved_and_Test_plays_default_at_that_volume()
    {
        App.Fresh();
        using var app = new App(App.Pack("clicky", "Clicky"));
        app.Do(() => app.Find<TrackBar>(_ => true).Value = 50);
        Assert.Contains("\"Volume\": 50", App.Settings);
        // At volume 50 the Test button plays default's 0.25 at 0.5 × 0.62.
        Assert.Equal(0.25f * 0.5f * 0.62f, App.Sound(() => app.Click("Test current sound pack")).Max(), 3);
        // The pitch box is the combo box with five items, and its third item saves 0.05.
        app.Do(() => app.Find<ComboBox>(x => x.Items.Count == 5).SelectedIndex = 2);
        Assert.Contains("\"PitchVariation\": 0.05", App.Settings);
    }
}
