/*
 * Drives the program through App to check how sound packs given as start arguments are imported,
 * how the picker combo box and the pack list box keep the same pack selected, and how that choice
 * is saved to settings.json and restored. The choice must also survive a rescan and move to the
 * first pack after a delete. Each test starts from an empty data folder via App.Fresh.
 */
using Xunit;

public class PackTests
{
    /// <summary>
    /// The picker is the first combo box bound to a DataSource, and the list is the first list box
    /// of any kind.
    /// </summary>
    static ComboBox Picker(App app) => app.Find<ComboBox>(x => x.DataSource != null);
    static ListBox List(App app) => app.Find<ListBox>(_ => true);

    [Fact]
    public void Packs_on_the_command_line_are_imported_and_a_bad_one_shows_its_error()
    {
        App.Fresh();
        using var app = new App(App.Zip("bad.booomkeys", ("a.wav", [])), App.Pack("clicky", "Clicky"));
        // Windows are recorded in the order they open: the archive without config.json fails
        // first, then one titled BooomKeys follows.
        Assert.Equal(["Import failed", "BooomKeys"], app.Shown);
        Assert.Equal("Clicky", app.Get(() => Picker(app).Text));
        Assert.Contains("\"SelectedPackId\": \"clicky\"", App.Settings);
    }

    [Fact]
    public void The_choice_is_mirrored_saved_and_restored_falling_back_to_the_first_pack()
    {
        App.Fresh();
        using (var app = new App(App.Pack("clicky", "Clicky"), App.Pack("zeta", "Zeta")))
        {
            // Selecting in the list box must carry over to the picker and be saved at once.
            app.Do(() => List(app).SelectedIndex = 0);
            Assert.Equal("Clicky", app.Get(() => Picker(app).Text));
            Assert.Contains("\"SelectedPackId\": \"clicky\"", App.Settings);
            app.Do(() => Picker(app).SelectedIndex = 1);
            Assert.Equal("Zeta", app.Get(() => List(app).Text));
        }
        using (var app = new App()) Assert.Equal("Zeta", app.Get(() => Picker(app).Text));
        // Swapping the saved id for one that no installed pack has makes the next start fall back
        // to the first pack, Clicky.
        File.WriteAllText(Path.Combine(App.Data, "settings.json"), App.Settings.Replace("\"zeta\"", "\"gone\""));
        using (var app = new App()) Assert.Equal("Clicky", app.Get(() => Picker(app).Text));
    }

    [Fact]
    public void Rescan_keeps_the_chosen_pack_and_delete_after_Yes_falls_back_to_the_first()
    {
        App.Fresh();
        using var app = new App(App.Pack("clicky", "Clicky"), App.Pack("zeta", "Zeta"));
        // The button and the tray item both rescan, and the chosen pack must survive each.
        app.Click("Rescan");
        app.Menu("Rescan sound packs");
        Assert.Equal(("Zeta", "Zeta"), app.Get(() => (Picker(app).Text, List(app).Text)));
        Assert.Contains("\"SelectedPackId\": \"zeta\"", App.Settings);
        // Answering No must leave the folder in place; the later Yes removes it.
        app.Answer = DialogResult.No;
        app.Click("Delete selected pack");
        Assert.True(Directory.Exists(Path.Combine(App.Data, "Soundpacks", "zeta")));
        app.Answer = DialogResult.Yes;
        app.Click("Delete selected pack");
        Assert.False(Directory.Exists(Path.Combine(App.Data, "Soundpacks", "zeta")));
        Assert.Equal(("Clicky", "Clicky"), app.Get(() => (Picker(app).Text, List(app).Text)));
        Assert.Contains("\"SelectedPackId\": \"clicky\"", App.Settings);
    }
}
