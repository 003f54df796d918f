using System.IO.Compression;
using System.Reflection;
using System.Text;
using BooomKeys.Windows;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the program as its start command does, Program.Main on a UI thread, in the test's own
/// application-data folder, and answers each window it opens over the main one.
/// </summary>
sealed class App : IDisposable
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "booomkeys-tests-" + Guid.NewGuid());
    public static readonly string Data = Path.Combine(Home, "BooomKeys");
    static readonly string Output = Path.Combine(Home, "out.raw");
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>The Run value before the tests, put back after each run of the program.</summary>
    static readonly object? run;
    public readonly List<string> Shown = [];
    public DialogResult Answer = DialogResult.Yes;
    public readonly MainForm Form;
    readonly Thread thread;
    Exception? error;

    static App()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        Environment.SetEnvironmentVariable("WAVEOUT_FILE", Output);
        // Windows always has the Run key; Mono's registry has it once it is created.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        run = key.GetValue("BooomKeys");
    }

    public static object? Run
    {
        get { using var key = Registry.CurrentUser.OpenSubKey(RunKey); return key?.GetValue("BooomKeys"); }
    }

    /// <summary>Empties the program's data folder, optionally leaving a settings.json.</summary>
    public static void Fresh(string? settings = null)
    {
        if (Directory.Exists(Data)) Directory.Delete(Data, true);
        Directory.CreateDirectory(Data);
        if (settings != null) File.WriteAllText(Path.Combine(Data, "settings.json"), settings);
    }

    public App(params string[] args)
    {
        thread = Start(args);
        var until = DateTime.Now.AddSeconds(30);
        MainForm? form;
        while ((form = Application.OpenForms.OfType<MainForm>().FirstOrDefault(x => x.Visible && !x.IsDisposed)) == null)
        {
            if (!thread.IsAlive || DateTime.Now > until) throw new Exception("The main window did not open", error);
            Thread.Sleep(50);
        }
        Form = form;
    }

    public Thread Start(params string[] args)
    {
        var t = new Thread(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(x => x is not MainForm && x.Modal).ToList())
                {
                    Shown.Add(f.Text);
                    f.DialogResult = Answer;
                }
            };
            timer.Start();
            try { typeof(MainForm).Assembly.GetType("BooomKeys.Windows.Program")!.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [args]); }
            catch (TargetInvocationException e) { error = e.InnerException; }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return t;
    }

    public void Do(Action action) => Form.Invoke(action);

    public T Get<T>(Func<T> read) => (T)Form.Invoke(read);

    public T Find<T>(Func<T, bool> match) where T : Control => Get(() => All(Form).OfType<T>().First(match));

    public T Find<T>(string text) where T : Control => Find<T>(x => x.Text == text);

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>Opens the button's tab, as a click needs, and clicks it.</summary>
    public void Click(string button) => Do(() =>
    {
        var b = Find<Button>(button);
        for (Control? c = b; c != null; c = c.Parent)
            if (c is TabPage page) ((TabControl)page.Parent).SelectedTab = page;
        b.PerformClick();
    });

    public NotifyIcon Tray => (NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Form);

    public void Menu(string item) => Do(() => Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(x => x.Text == item).PerformClick());

    public static string Settings => File.ReadAllText(Path.Combine(Data, "settings.json"));

    /// <summary>Presses keys on the X display, as a user does anywhere.</summary>
    public static void Keys(string keys) => System.Diagnostics.Process.Start("xdotool", "key " + keys)!.WaitForExit();

    /// <summary>The samples that reach the sound card while the action runs and shortly after.</summary>
    public static float[] Sound(Action action)
    {
        File.WriteAllBytes(Output, []);
        action();
        Thread.Sleep(700);
        var bytes = File.ReadAllBytes(Output);
        var samples = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 4);
        return samples;
    }

    /// <summary>Ends the program through the tray menu's last item, Quit.</summary>
    public void Quit()
    {
        if (thread.IsAlive) Do(() => Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Last().PerformClick());
        Ended();
    }

    public void Ended()
    {
        Assert.True(thread.Join(20000), "The program did not end");
        Assert.Null(error);
    }

    public void Dispose()
    {
        try { Quit(); }
        finally
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (run == null) key.DeleteValue("BooomKeys", false);
            else key.SetValue("BooomKeys", run);
        }
    }

    /// <summary>A zip archive of the given entries under the temporary folder.</summary>
    public static string Zip(string name, params (string Entry, byte[] Data)[] entries)
    {
        var path = Path.Combine(Home, name);
        Directory.CreateDirectory(Home);
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, data) in entries)
            using (var s = zip.CreateEntry(entry).Open()) s.Write(data, 0, data.Length);
        return path;
    }

    /// <summary>
    /// A pack whose "a" key holds a steady level of 0.5 for aLength seconds and whose "default"
    /// holds 0.25 for 0.1 s, as 16-bit mono WAV files at 44.1 kHz.
    /// </summary>
    public static string Pack(string id, string name, double aLength = 0.2) => Zip(id + ".booomkeys",
        ("config.json", Encoding.UTF8.GetBytes("{\"id\":\"" + id + "\",\"metadata\":{\"name\":\"" + name + "\"},\"sounds\":{\"default\":{\"down\":[\"d.wav\"]},\"a\":{\"down\":[\"a.wav\"]}}}")),
        ("a.wav", Wav(0.5, aLength)), ("d.wav", Wav(0.25, 0.1)));

    static byte[] Wav(double level, double seconds)
    {
        int frames = (int)(44100 * seconds);
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * 2);
        for (int i = 0; i < frames; i++) w.Write((short)(level * 32768));
        return s.ToArray();
    }
}
