internal static class ApplicationConfiguration
{
    /// <summary>
    /// Initialize the Windows Forms application to match the classic Program.cs template's behavior:
    /// visual styles enabled, default text rendering, and per-monitor high-DPI awareness.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Must run before any form is created; PerMonitorV2 rescales each form as it moves between
        // monitors.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
