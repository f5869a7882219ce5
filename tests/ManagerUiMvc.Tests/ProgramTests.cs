/*
 * Launches the built MainForm assembly as a separate mono process with a relative ini argument,
 * then checks, through the settings file the app writes, that it recorded the absolute path and
 * kept running.
 */
using System.Diagnostics;
using ManagerUiMvc.Views;

namespace ManagerUiMvc.Tests;

public sealed class ProgramTests
{
    [Fact]
    public void StartOpensTheWindowOnTheGivenPathMadeAbsolute()
    {
        var folder = TestSupport.NewFolder();
        TestSupport.WriteFile(folder, "rel.ini", "[Build]\ncmd=echo\n");
        var config = TestSupport.NewFolder();
        var settings = Path.Combine(config, "ManagerUiMvc", "settings.ini");
        var psi = new ProcessStartInfo("mono", $"\"{typeof(MainForm).Assembly.Location}\" -T rel.ini")
        {
            WorkingDirectory = folder,
            UseShellExecute = false
        };
        // Pointing XDG_CONFIG_HOME at a fresh folder makes the child write its settings.ini under
        // config/ManagerUiMvc, which is the path the wait polls.
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = config;

        using var process = Process.Start(psi)!;
        try
        {
            // The controller stores the path it opens, and the message loop keeps running after.
            TestSupport.WaitFor(() => File.Exists(settings) && File.ReadAllText(settings).Contains("lastini="));
            Thread.Sleep(1000);
            Assert.False(process.HasExited);
        }
        finally
        {
            // Kill sits in finally so the child is stopped even when the wait or an assertion
            // throws.
            process.Kill();
        }

        // The expected line joins the working directory with rel.ini, so a path stored as given,
        // relative, would fail here.
        Assert.Contains("lastini=" + Path.Combine(folder, "rel.ini"), File.ReadAllLines(settings));
    }
}
