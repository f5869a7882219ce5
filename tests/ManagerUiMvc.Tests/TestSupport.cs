using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManagerUiMvc.Tests;

/// <summary>
/// Shared set-up: the settings file goes to a fresh folder, and the forms are driven on the test
/// thread.
/// </summary>
internal static class TestSupport
{
    public static string StubsFolder { get; } =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));

    public static string StubExe { get; } = Path.Combine(StubsFolder, "utcbl64.exe");

    /// <summary>
    /// Runs before any test, so ThemeManager never sees the user's own application-data folder
    /// (Mono takes it from XDG_CONFIG_HOME), and cmd.exe is found in stubs/ as the README's start
    /// command finds it.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
        Environment.SetEnvironmentVariable("PATH", StubsFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "ManagerUiMvc.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string WriteFile(string folder, string name, string text)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Pumps the message loop until the condition holds, so async handlers and started processes
    /// can finish.
    /// </summary>
    public static void WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static List<T> FindAll<T>(Control root) where T : Control
    {
        var found = new List<T>();
        foreach (Control child in root.Controls)
        {
            if (child is T match) found.Add(match);
            found.AddRange(FindAll<T>(child));
        }

        return found;
    }

    public static Button FindButton(Control root, string text) => FindAll<Button>(root).Single(x => x.Text == text);

    public static TabPage FindTab(Control root, string text) => FindAll<TabPage>(root).Single(x => x.Text == text);
}
