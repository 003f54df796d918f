/*
 * Runs the app as a single instance. A later launch signals a named event and exits, while the
 * first instance waits for that event on a background task and calls ShowWindow on its main form.
 */
namespace BooomKeys.Windows;

static class Program
{
    const string InstanceName = "BooomKeys.Windows.Singleton";
    const string ActivateName = "BooomKeys.Windows.Activate";

    [STAThread]
    static void Main(string[] args)
    {
        using var mutex = new Mutex(true, InstanceName, out var firstInstance);
        using var activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateName);
        if (!firstInstance)
        {
            activate.Set();
            return;
        }

        ApplicationConfiguration.Initialize();
        using var form = new MainForm(args);
        using var stop = new CancellationTokenSource();
        var watcher = Task.Run(() =>
        {
            while (!stop.IsCancellationRequested)
            {
                // The 500 ms timeout limits how long the loop takes to notice that stop was
                // cancelled after the form closes.
                if (activate.WaitOne(500)) form.ShowWindow();
            }
        });
        Application.Run(form);
        stop.Cancel();
        watcher.Wait(1000);
    }
}
