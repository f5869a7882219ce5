using ManagerUiMvc.CmdEditing;
using ManagerUiMvc.Views;

namespace ManagerUiMvc.Services;

/// <summary>
/// Holds the light/dark choice and the last used INI path, both kept in one key=value file in the
/// user's application-data folder, and paints a control tree with the chosen colours.
/// </summary>
public static class ThemeManager
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ManagerUiMvc", "settings.ini");

    private static ThemeMode _mode = ThemeMode.Light;

    /// <summary>
    /// Raised after Toggle, once the new mode is saved.
    /// </summary>
    public static event Action? ThemeChanged;

    public static bool IsDark => _mode == ThemeMode.Dark;

    /// <summary>
    /// Read from the file on every call, so it works before Initialize.
    /// </summary>
    public static string? LastIniPath
    {
        get
        {
            var path = ReadSettings().TryGetValue("lastini", out var value) ? value : null;
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
    }

    public static void Initialize()
    {
        _mode = ReadSettings().TryGetValue("theme", out var value) && value == nameof(ThemeMode.Dark)
            ? ThemeMode.Dark
            : ThemeMode.Light;
    }

    public static void Toggle()
    {
        _mode = IsDark ? ThemeMode.Light : ThemeMode.Dark;
        WriteSetting("theme", _mode.ToString());
        ThemeChanged?.Invoke();
    }

    public static void SaveIniPath(string path) => WriteSetting("lastini", path);

    public static void ApplyTheme(Control control)
    {
        var colors = IsDark ? ThemeColors.Dark : ThemeColors.Light;
        switch (control)
        {
            // The editors colour their own inner box and re-highlight, so they are not walked into.
            case CmdEditorControl cmdEditor:
                cmdEditor.ApplyTheme(colors);
                return;
            case IniEditorControl iniEditor:
                iniEditor.ApplyTheme(colors);
                return;
            case TabControl:
                SetColors(control, colors.TabHeaderBackColor, colors.TabHeaderForeColor);
                break;
            case TabPage:
                SetColors(control, colors.TabBackColor, colors.TabForeColor);
                break;
            case TextBox or ComboBox:
                SetColors(control, colors.TextBackColor, colors.TextForeColor);
                break;
            case ListBox:
                SetColors(control, colors.ListBackColor, colors.ListForeColor);
                break;
            case Button:
                SetColors(control, colors.ButtonBackColor, colors.ButtonForeColor);
                break;
            case GroupBox or RadioButton:
                SetColors(control, colors.GroupBoxBackColor, colors.GroupBoxForeColor);
                break;
            case SplitContainer:
                SetColors(control, colors.SplitterBackColor, colors.ForeColor);
                break;
            case RichTextBox:
                SetColors(control, colors.EditorBackColor, colors.EditorForeColor);
                break;
            default:
                // The form, panels and labels.
                SetColors(control, colors.BackColor, colors.ForeColor);
                break;
        }

        foreach (Control child in control.Controls)
        {
            ApplyTheme(child);
        }
    }

    private static void SetColors(Control control, Color back, Color fore)
    {
        control.BackColor = back;
        control.ForeColor = fore;
    }

    /// <summary>
    /// A missing or unreadable file reads as empty, which means the light theme and no last path.
    /// </summary>
    private static Dictionary<string, string> ReadSettings()
    {
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var line in File.ReadAllLines(SettingsPath))
            {
                var separatorIndex = line.IndexOf('=');
                if (separatorIndex > 0)
                {
                    settings[line[..separatorIndex]] = line[(separatorIndex + 1)..];
                }
            }
        }
        catch (Exception)
        {
            settings.Clear();
        }

        return settings;
    }

    private static void WriteSetting(string key, string value)
    {
        var settings = ReadSettings();
        settings[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllLines(SettingsPath, settings.Select(x => $"{x.Key}={x.Value}"));
    }
}
