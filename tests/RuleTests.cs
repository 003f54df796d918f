/*
 * Calls program classes directly, without a window. It checks key naming, translation fallback,
 * language names, settings round trips, and the store's import, replace and remove. It also checks
 * that the store refuses bad archives.
 */
using System.Text;
using BooomKeys.Windows;
using Xunit;

public class RuleTests
{
    [Fact]
    public void KeyMap_names_keys_as_pack_configs_list_them()
    {
        // Only the third argument tells enter from numpadEnter.
        Assert.Equal("a", KeyMap.FromVirtualKey(0x41, 0, false));
        Assert.Equal("7", KeyMap.FromVirtualKey(0x37, 0, false));
        Assert.Equal("f12", KeyMap.FromVirtualKey(0x7B, 0, false));
        Assert.Equal("enter", KeyMap.FromVirtualKey(0x0D, 0, false));
        Assert.Equal("numpadEnter", KeyMap.FromVirtualKey(0x0D, 0, true));
        // A code with no name of its own maps to "default", the same key pack configs use for
        // their fallback sound.
        Assert.Equal("default", KeyMap.FromVirtualKey(0x7C, 0, false));
    }

    [Fact]
    public void Language_falls_back_to_English_and_names_each_language_in_its_own_script()
    {
        Language.Selected = UiLanguage.Japanese;
        // With Japanese selected, T returns the third text, and falls back to the second, English
        // one when that text is empty.
        Assert.Equal("日本", Language.T("中", "en", "日本"));
        Assert.Equal("en", Language.T("中", "en", ""));
        Assert.Equal(["跟随系统 / Follow system", "简体中文", "English", "日本語", "한국어", "Español", "Français", "Deutsch"],
            Enum.GetValues(typeof(UiLanguage)).Cast<UiLanguage>().Select(Language.Display));
    }

    [Fact]
    public void Settings_come_back_and_a_malformed_file_or_null_gives_defaults()
    {
        App.Fresh();
        new AppSettings { Volume = 30, SelectedPackId = "zeta", Language = UiLanguage.German }.Save();
        var back = AppSettings.Load();
        Assert.Equal((30, "zeta", UiLanguage.German), (back.Volume, back.SelectedPackId, back.Language));
        // A file that does not parse and a file holding the literal null must both give defaults,
        // which shows as Volume returning to 80.
        App.Fresh("{ not json");
        Assert.Equal(80, AppSettings.Load().Volume);
        App.Fresh("null");
        Assert.Equal(80, AppSettings.Load().Volume);
    }

    static (string, byte[]) Config(string json) => ("config.json", Encoding.UTF8.GetBytes(json));

    [Fact]
    public void Store_imports_lists_replaces_and_removes_a_pack()
    {
        App.Fresh();
        var store = new SoundpackStore();
        var pack = store.Import(App.Pack("clicky", "Clicky"));
        Assert.True(File.Exists(Path.Combine(pack.Directory, "a.wav")));
        // A second import under the same id replaces the whole pack folder. a.wav is gone, only
        // b.wav and config.json remain, and the single pack takes the new metadata name.
        store.Import(App.Zip("v2.booomkeys", Config("{\"id\":\"clicky\",\"metadata\":{\"name\":\"Clicky 2\"}}"), ("b.wav", [])));
        var all = store.LoadAll();
        Assert.Equal("Clicky 2", Assert.Single(all).ToString());
        Assert.Equal(["b.wav", "config.json"], Directory.GetFiles(all[0].Directory).Select(Path.GetFileName).OrderBy(x => x));
        store.Remove(all[0]);
        Assert.Empty(store.LoadAll());
    }

    [Fact]
    public void Store_refuses_bad_archives_with_their_message()
    {
        App.Fresh();
        Language.Selected = UiLanguage.English;
        var store = new SoundpackStore();
        void Refused(string message, string archive) => Assert.Equal(message, Assert.Throws<InvalidDataException>(() => store.Import(archive)).Message);
        Refused("Please select a .booomkeys sound pack file", App.Zip("pack.zip", Config("{\"id\":\"p\"}")));
        Refused("Sound pack is missing config.json", App.Zip("none.booomkeys", ("a.wav", [])));
        Refused("config.json is invalid", App.Zip("null.booomkeys", Config("null")));
        Refused("Sound pack ID is invalid", App.Zip("id.booomkeys", Config("{\"id\":\"..\"}")));
        // The entry climbing out with ../ must be refused, and no climb.wav may appear in the temp
        // folder.
        Refused("Sound pack contains an unsafe file path", App.Zip("climb.booomkeys", Config("{\"id\":\"p\"}"), ("../climb.wav", [])));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "climb.wav")));
        // None of the refused archives may leave a pack behind.
        Assert.Empty(store.LoadAll());
    }
}
