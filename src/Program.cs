/*
 * Starts the Windows Forms app. It reads the command line and picks the ini file to open, then
 * builds a MainForm view and an IniConfigService and passes both, with that path, to a
 * ManagerController before running the message loop on the view. With no path argument,
 * ThemeManager.LastIniPath is used when it is not null, and ResolveDefaultIniPath's result
 * otherwise.
 */
namespace ManagerUiMvc;

using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ManagerUiMvc.Controllers;
using ManagerUiMvc.Services;
using ManagerUiMvc.Views;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // -T is matched in any case and at any position, and the first other argument is the ini
        // path. So "a.ini -t" and "-T a.ini" both open a.ini, and any later arguments are ignored.
        var developerEnabled = args.Any(a => a.Equals("-T", StringComparison.OrdinalIgnoreCase));
        var launchPathFromArgs = args.FirstOrDefault(a => !a.Equals("-T", StringComparison.OrdinalIgnoreCase));
        var defaultIniPath = ResolveDefaultIniPath();
        var launchPath = string.IsNullOrWhiteSpace(launchPathFromArgs)
            ? (ThemeManager.LastIniPath ?? defaultIniPath)
            : Path.GetFullPath(launchPathFromArgs);

        var view = new MainForm(developerEnabled);
        var service = new IniConfigService();
        _ = new ManagerController(view, service, launchPath);

        Application.Run(view);
    }

    private static string ResolveDefaultIniPath()
    {
        var resolvedFromPath = ResolveIniNearExeOnPath();
        if (!string.IsNullOrWhiteSpace(resolvedFromPath))
            return resolvedFromPath;

        // Searches the app folder and then each parent up to the root. If no utcbl64.ini exists
        // anywhere, the app-folder path is returned for a file that is not there.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null)
        {
            var candidate = Path.Combine(dir.FullName, "utcbl64.ini");
            if (File.Exists(candidate))
                return candidate;

            dir = dir.Parent;
        }

        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "utcbl64.ini"));
    }

    private static string? ResolveIniNearExeOnPath()
    {
        var pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(pathEnv))
            return null;

        // Each PATH entry is trimmed, unquoted and expanded. The first folder holding utcbl64.exe
        // decides, and its ini path is returned whether or not that file exists.
        foreach (var raw in pathEnv.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()))
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            var expanded = Environment.ExpandEnvironmentVariables(raw.Trim('"'));
            if (string.IsNullOrWhiteSpace(expanded) || !Directory.Exists(expanded))
                continue;

            var exePath = Path.Combine(expanded, "utcbl64.exe");
            if (!File.Exists(exePath))
                continue;

            return Path.Combine(Path.GetDirectoryName(exePath) ?? expanded, "utcbl64.ini");
        }

        return null;
    }
}
