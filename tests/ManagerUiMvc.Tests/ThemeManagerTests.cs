/*
 * Checks ThemeManager's static state: toggling flips IsDark and raises ThemeChanged, the choice is
 * stored in settings.ini and read back by Initialize, SaveIniPath feeds LastIniPath, and dark
 * colours reach a form's text boxes and editors. Settings live under XDG_CONFIG_HOME, so each test
 * deletes, restores or toggles back what it changed.
 */
using ManagerUiMvc.Services;
using ManagerUiMvc.Views;

namespace ManagerUiMvc.Tests;

/// <summary>
/// ThemeManager is static, so each test leaves the light theme behind it.
/// </summary>
public sealed class ThemeManagerTests
{
    private static string SettingsPath => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "ManagerUiMvc", "settings.ini");

    [Fact]
    public void ToggleSwitchesRaisesAndIsReadBackByInitialize()
    {
        ThemeManager.Initialize();
        Assert.False(ThemeManager.IsDark);
        var raised = 0;
        // A local function gives one delegate instance that the finally block can unsubscribe.
        void Count() => raised++;
        ThemeManager.ThemeChanged += Count;
        try
        {
            ThemeManager.Toggle();
            Assert.True(ThemeManager.IsDark);
            Assert.Equal(1, raised);

            // Keeps the dark file text, toggles back to light, which rewrites the file, then puts
            // the dark text back so Initialize must take dark from disk.
            var savedDark = File.ReadAllText(SettingsPath);
            ThemeManager.Toggle();
            File.WriteAllText(SettingsPath, savedDark);
            ThemeManager.Initialize();
            Assert.True(ThemeManager.IsDark);
        }
        finally
        {
            ThemeManager.ThemeChanged -= Count;
            // Removing the file and initializing again returns to the light default the first
            // assert relies on.
            File.Delete(SettingsPath);
            ThemeManager.Initialize();
        }
    }

    [Fact]
    public void LastIniPathIsWhatSaveIniPathKept()
    {
        File.Delete(SettingsPath);
        Assert.Null(ThemeManager.LastIniPath);

        ThemeManager.SaveIniPath("/data/utcbl64.ini");

        Assert.Equal("/data/utcbl64.ini", ThemeManager.LastIniPath);
    }

    [Fact]
    public void DarkThemeReachesTextBoxesAndTheEditors()
    {
        using var form = new MainForm();
        // The form exists before the toggle, so the dark colours must be applied to controls that
        // are already built.
        ThemeManager.Toggle();
        try
        {
            Assert.Equal(ThemeColors.Dark.TextBackColor, TestSupport.FindAll<TextBox>(form)[0].BackColor);
            var editorBox = TestSupport.FindAll<RichTextBox>(TestSupport.FindAll<CmdEditorControl>(form)[0]).Single();
            Assert.Equal(ThemeColors.Dark.EditorBackColor, editorBox.BackColor);
        }
        finally
        {
            ThemeManager.Toggle();
        }
    }
}
