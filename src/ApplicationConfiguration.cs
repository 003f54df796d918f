namespace BooomKeys.Windows;

/// <summary>
/// .NET 6+ generates this class; net48 has none, so it is written here and does what the
/// generated one does there.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
