namespace ManagerUiMvc;

/// <summary>
/// The start-up settings that newer SDKs generate for Windows Forms, written out for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
