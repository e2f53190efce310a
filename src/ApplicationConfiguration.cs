// .NET 6 and later generate this class for Windows Forms; net48 does not, so it is written here.
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Under Mono a MessageBox is a Form and installs a Windows Forms synchronization context,
        // so the awaits after the launcher box would wait for a message loop that never runs and
        // the self-update would hang after Yes. On Windows the box is native and installs none.
        WindowsFormsSynchronizationContext.AutoInstall = false;
    }
}
