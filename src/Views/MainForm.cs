/*
 * Presents a Windows Forms editor for utcbl64-style INI files as the IManagerView view. Buttons,
 * list selections and field edits become events, while properties and Set* methods let the
 * listener read and write every field. The constructor builds a top bar and the Defaults, Shells,
 * Command, optional Test and Help tabs, then adds tooltips and the theme. Three suppression flags
 * keep the view's own writes from raising edit or selection events. The Test tab writes a
 * temporary INI that it can run or explain as HTML, and F1 on a field opens its keyword in a CHM
 * help file.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using ManagerUiMvc.CmdEditing;
using ManagerUiMvc.Models;
using ManagerUiMvc.Services;

namespace ManagerUiMvc.Views;

/// <summary>
/// The form does no INI work itself. Each button or list action only raises an event, and the
/// listener pushes results back through the properties and Set* methods. Most controls are created
/// as fields, so those properties work before and after the tab builders have placed them.
/// </summary>
public sealed class MainForm : Form, IManagerView
{
    /// <summary>
    /// Set the first time the Help tab is entered, so the CHM file opens by itself only on that
    /// first visit for the life of the form.
    /// </summary>
    private bool _helpTabOpened;
    private TabControl _tabs = null!;
    /// <summary>
    /// True while the ShellEditor setter fills the shell fields. It keeps their TextChanged and
    /// CheckedChanged handlers from raising ShellFieldsEdited, so loading a profile is not reported
    /// as a user edit.
    /// </summary>
    private bool _suppressShellFieldEvents;
    /// <summary>
    /// Same role as the shell flag, but for the command fields written by the CommandEditor setter;
    /// RaiseCommandEdited checks it.
    /// </summary>
    private bool _suppressCommandFieldEvents;
    /// <summary>
    /// One flag shared by both list boxes. It is raised while the view itself changes the selection
    /// or reloads the items, so ShellSelectionChanged and CommandSelectionChanged fire only for
    /// user clicks.
    /// </summary>
    private bool _suppressSelectionEvents;
    /// <summary>
    /// Decides in the constructor whether the Test tab is built. That also shifts the index of the
    /// Help tab from 4 to 3.
    /// </summary>
    private readonly bool _showTestTab;

    /// <summary>
    /// Defaults-tab and top-bar fields; their positions and sizes are set later in BuildTopPanel
    /// and BuildDefaultsTab.
    /// </summary>
    private readonly TextBox _txtIniPath = new();
    private readonly TextBox _txtActiveExePath = new();
    private readonly TextBox _txtDefaultEditor = new();
    private readonly TextBox _txtDefaultShell = new();
    private readonly TextBox _txtSuperwdx64Path = new();
    private readonly ComboBox _cmbDebug = new();
    private readonly Label _lblStatus = new();

    /// <summary>
    /// Shells-tab fields. The output type is a group of three radio buttons rather than a text box,
    /// read and written through ShellOutputTypeText.
    /// </summary>
    private readonly ListBox _lstShells = new();
    private readonly TextBox _txtShellExt = new();
    private readonly TextBox _txtShellExec = new();
    private readonly TextBox _txtShellEditor = new();
    private readonly GroupBox _grpShellOutputType = new();
    private readonly TextBox _txtShellEscape = new();
    private readonly TextBox _txtShellReplace = new();
    private readonly TextBox _txtShellIni = new();
    private readonly Label _lblShellDirty = new();

    /// <summary>
    /// Command-tab fields. The ini, pre, cmd and end editors are custom controls whose content is
    /// read and written through EditorText rather than Text.
    /// </summary>
    private readonly ListBox _lstCommands = new();
    private readonly TextBox _txtCmdShell = new();
    private readonly IniEditorControl _txtCmdIni = new();
    private readonly CmdEditorControl _txtCmdPre = new();
    private readonly CmdEditorControl _txtCmdCmd = new();
    private readonly CmdEditorControl _txtCmdEnd = new();
    private readonly Label _lblCommandDirty = new();

    private readonly Dictionary<string, string> _helpPages = new()
    {
        ["Overview"] =
            "managerUI edits utcbl64.ini files.\n\n" +
            "Use the Defaults tab for global settings, the Shell tab for [shell.*] profiles, and the Commands tab for command sections. The Help tab summarizes the file format and the supported directives.",
        ["Defaults"] =
            "[default] or [global] or [tcbl]\n\n" +
            "Supported keys:\n" +
            "  editor      default editor command for edit-before-process features\n" +
            "  shell       default shell selector used when a command section does not define shell=\n" +
            "  superwdx64  path to the SuperWDX64 plugin\n\n" +
            "INI directives usable inside command sections:\n" +
            "  ini=# <format>      time format for $#m / $#c / $#a / $#T\n" +
            "  ini=S <1..15>       number formatting precision for $#S family\n" +
            "  ini=S S             use SI base 10^3 for size tokens\n" +
            "  ini=S ,             use comma as decimal separator for size tokens\n" +
            "  ini=<start> [step]  counter start and step\n" +
            "  ini=1..9 ...        prompt input / file chooser presets",
        ["Shell profiles"] =
            "[shell.Name]\n\n" +
            "Keys:\n" +
            "  extension   generated script suffix (cmd, ps1, ...)\n" +
            "  exec        launch command using $o for the generated script path\n" +
            "  editor      per-shell editor command override\n" +
            "  output_type ansi | utf8 | utf16\n" +
            "  escape      token escaping: first char = escape char, remaining = chars to escape\n" +
            "  replace     replacement schemes s1 r1 s2 r2 ... (repeatable, quoting with \"\")\n" +
            "  ini         shell-specific ini directives\n\n" +
            "The editor and shell definitions can be mixed with the default section above.",
        ["Command sections"] =
            "Command sections define repeatable processing blocks.\n\n" +
            "Keys:\n" +
            "  shell  selector used to choose a shell profile\n" +
            "  ini    command runtime directives\n" +
            "  pre    lines emitted before the repeat loop\n" +
            "  cmd    repeat loop lines\n" +
            "  end    lines emitted after the repeat loop\n\n" +
            "The shell selector can be a shell profile name or a shell extension. If shell= is omitted, the default shell from [default] is used.",
        ["Tokens"] =
            "Common tokens:\n" +
            "  $f $p $n $e $x $z $v\n" +
            "  $i $c $C\n" +
            "  $D $M $Y $d $t $H $T\n" +
            "  $1..$9 $_1..$_9 $*\n" +
            "  $K $~ $$\n\n" +
            "Useful additions:\n" +
            "  $~  matched shell name\n" +
            "  $#S family  size formatting\n" +
            "  $#m $#c $#a $#T  date/time formatting",
        ["Filter helper"] =
            "The Build Filter button opens a small helper dialog that can generate common cmd= and ini= filters.\n\n" +
            "Examples:\n" +
            "  <i:1-2>   first two inputs\n" +
            "  <o:2 1>   odd rows\n" +
            "  <=D:>    directories only\n" +
            "  <#D:>    files only"
    };
    private readonly ListBox _lstHelpPages = new();
    private readonly TextBox _txtHelpPage = new();
    /// <summary>
    /// Its glyph shows the theme the button switches to. It is set in BuildTopPanel and again in
    /// the ThemeChanged handler after each toggle.
    /// </summary>
    private readonly Button _btnTheme = new();

    /// <summary>
    /// Case-insensitive topic texts for the Help tab. The keys, sorted, fill the topic combo box,
    /// and the selected key is also sent as a CHM keyword by "Open Topic in CHM". Each entry must
    /// set all three texts because HelpTopicContent marks them required.
    /// </summary>
    private readonly Dictionary<string, HelpTopicContent> _topicHelp = new(StringComparer.OrdinalIgnoreCase)
    {
        ["utcbl64 executable"] = new()
        {
            Overview = "Path to the runtime executable used by Single Test.",
            Details = "This must point to utcbl64.exe. The test runner starts this process and passes -ixI plus the generated temp ini and selected command section.",
            Sample = "C:\\dev\\DevPerso\\utcbl64\\bin\\Debug\\utcbl64.exe"
        },
        ["editor"] = new()
        {
            Overview = "Editor command used by Full edit INI and Generate+Edit tmpIni.",
            Details = "If the command contains $f, it is replaced by the target file path. If no editor is configured, Notepad is used.",
            Sample = "notepad.exe $f\r\ncode --wait $f"
        },
        ["shell"] = new()
        {
            Overview = "Shell selector for command execution.",
            Details = "Can reference a [shell.Name] profile or extension. If omitted in a command section, the default shell value is used.",
            Sample = "[default]\r\nshell=cmd\r\n\r\n[MyCommand]\r\nshell=ps1"
        },
        ["superwdx64"] = new()
        {
            Overview = "Path to SuperWDX64 plugin used for WDX expression expansion.",
            Details =
                "When set, expressions like %Name@ShellDetails% can be resolved through the plugin bridge used by utcbl64.\n\n" +
                "SuperWDX is only loaded and called if the expression contains at least one paired $!...$! marker. Only the content inside each $!...$! is passed to the plugin; all other text is left unchanged. If no $! marker pair is found, SuperWDX is not loaded or called.",
            Sample = "C:\\tools\\superwdx64.wdx64"
        },
        ["input list"] = new()
        {
            Overview = "List file consumed by Single Test.",
            Details = "The list file is passed as the input argument after the temp ini path. It can be a .lst or .txt file depending on your workflow.",
            Sample = "wl.lst"
        },
        ["superwdx"] = new()
        {
            Overview = "WDX expression evaluated during SuperWdxTest.",
            Details =
                "The Test pane writes cmd=echo <expression> into [SuperWdxTest] inside temp ini, then runs utcbl64 -ixI ... SuperWdxTest.\n\n" +
                "SuperWDX expressions are only evaluated if wrapped in $!...$! markers. Example: echo before $!%Name@ShellDetails%$! after (only the inner part is sent to SuperWDX).",
            Sample = "%Name@ShellDetails%\r\n%Comment@ShellDetails%"
        },
        ["debug"] = new()
        {
            Overview = "Debug output level for utcbl64.",
            Details = "Controls how much diagnostic output the engine writes while processing commands. 0 = off, 1 = basic, 2 = verbose.",
            Sample = "debug=1"
        },
        ["parameters"] = new()
        {
            Overview = "Extra arguments appended after the command section name.",
            Details = "Parameters are split with quote-aware parsing and appended as positional args after SuperWdxTest.",
            Sample = "\"C:\\Path With Spaces\" /flag value"
        },
        ["ini"] = new()
        {
            Overview = "INI directives controlling runtime behavior.",
            Details = "Supported in default, shell, and command sections. In Test pane, temp ini is generated with [default] and [SuperWdxTest].",
            Sample = "[SuperWdxTest]\r\nini=d\r\ncmd=echo %Name@ShellDetails%"
        },
        ["extension"] = new()
        {
            Overview = "Generated script suffix for shell profile.",
            Details = "Used when creating transient script files for command execution.",
            Sample = "cmd\r\nps1"
        },
        ["exec"] = new()
        {
            Overview = "Launch command template for shell profile.",
            Details = "Use $o placeholder for generated script path. The engine expands and executes this command.",
            Sample = "cmd.exe /c \"$o\"\r\npowershell -ExecutionPolicy Bypass -File \"$o\""
        },
        ["output_type"] = new()
        {
            Overview = "Encoding mode for generated command output/script handling.",
            Details = "Controls text mode for compatibility with shell and external tools.",
            Sample = "ansi\r\nutf8\r\nutf16"
        },
        ["escape"] = new()
        {
            Overview = "Per-shell escaping applied to every expanded token value.",
            Details =
                "First char of the value is the escape char; each remaining char is escaped by prepending the escape char. " +
                "The escape char itself is always escaped by doubling. Applied after replace= schemes and before the built-in %-doubling/quoting.",
            Sample = "escape=\"\"          ; escape char is '\"', no targets: every '\"' -> '\"\"'\r\nescape=\\'\"`^       ; escape char '\\': '\\'' '`' '\\\"' '\\^', and '\\' -> '\\\\'"
        },
        ["replace"] = new()
        {
            Overview = "Per-shell text replacement schemes applied to every expanded token value.",
            Details =
                "One line per replace= key; lines accumulate. Each line holds s1 r1 s2 r2 ... pairs split on spaces. " +
                "A \"\" pair emits one literal '\"' and toggles quoting, a lone '\"' toggles quoting (spaces inside quotes are literal), so \"\"\" is the '\"' char, \"\"\"\" is '\"\"' and \" \" is one space. " +
                "Schemes run in declaration order, each pass never rescans its own output (no '\"' -> '\"\"' infinite loop); replace runs before escape=.",
            Sample = "replace=\" \" _          ; space -> underscore\r\nreplace=\"\"\" \"\"\"\"      ; '\"' -> '\"\"'\r\nreplace=a \"b c\"        ; 'a' -> 'b c' (embedded space)"
        },
        ["pre"] = new()
        {
            Overview = "Lines emitted before looped cmd lines.",
            Details = "Use pre for one-time initialization in generated script content before per-item commands.",
            Sample = "pre=echo Start"
        },
        ["cmd"] = new()
        {
            Overview = "Main per-item command lines.",
            Details = "This is the repeated block executed for each input item with token expansion. The Manager UI provides a syntax-highlighted editor with hover tooltips for tokens.",
            Sample = "cmd=echo $f"
        },
        ["end"] = new()
        {
            Overview = "Lines emitted after the cmd loop.",
            Details = "Use end for finalization or summary commands.",
            Sample = "end=echo Done"
        }
    };

    /// <summary>
    /// One ToolTip component serves the whole form; BuildTestTab uses it too, before
    /// InitializeTooltips runs.
    /// </summary>
    private readonly ToolTip _tooltips = new();

    public MainForm(bool showTestTab = false)
    {
        _showTestTab = showTestTab;
        // Runs before BuildTopPanel, which reads ThemeManager.IsDark to pick the glyph of the
        // theme button.
        ThemeManager.Initialize();
        Text = "utcbl64 Manager UI (C# MVC)";
        StartPosition = FormStartPosition.CenterScreen;
        Width = 1220;
        Height = 780;
        MinimumSize = new Size(1080, 700);
        // With KeyPreview on, the form's KeyDown sees Shift+F1 before the focused control, so
        // MainForm_KeyDown works whichever field has focus.
        KeyPreview = true;
        KeyDown += MainForm_KeyDown;

        var top = BuildTopPanel();

        // Tab order matters: MainForm_KeyDown maps SelectedIndex 0 to 3 to help keywords by
        // position, so inserting or reordering tabs changes which topic Shift+F1 opens.
        _tabs = new TabControl { Dock = DockStyle.Fill };
        _tabs.TabPages.Add(BuildDefaultsTab());
        _tabs.TabPages.Add(BuildShellTab());
        _tabs.TabPages.Add(BuildCommandsTab());
        if (_showTestTab)
        {
            _tabs.TabPages.Add(BuildTestTab());
        }
        _tabs.TabPages.Add(BuildHelpTab());

        // Two-row layout: row 0 has a fixed 46 pixels, matching the height of the top panel, and
        // row 1 gives the tab control the rest of the window.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.Controls.Add(top, 0, 0);
        root.Controls.Add(_tabs, 0, 1);
        Controls.Add(root);
        
        InitializeTooltips();
        
        // Apply theme after all controls are created and tooltips initialized
        ThemeManager.ApplyTheme(this);
        // Handles every later theme switch: the button glyph is updated, then the theme is applied
        // again to the whole control tree so all colours follow.
        ThemeManager.ThemeChanged += () =>
        {
            _btnTheme.Text = ThemeManager.IsDark ? "☀️" : "🌙";
            ThemeManager.ApplyTheme(this);
        };
    }

    /// <summary>
    /// Covers only the controls kept in fields. The Test tab's local controls get their tooltips
    /// inside BuildTestTab, because only that method can reach them.
    /// </summary>
    private void InitializeTooltips()
    {
        // Defaults tab tooltips
        _tooltips.SetToolTip(_txtIniPath, "Path to the INI file to edit (utcbl64.ini format)");
        _tooltips.SetToolTip(_txtActiveExePath, "Path to utcbl64.exe executable for running tests");
        _tooltips.SetToolTip(_txtDefaultEditor, "Default editor command (use $f for file path). Examples: notepad.exe $f, code --wait $f");
        _tooltips.SetToolTip(_txtDefaultShell, "Default shell profile to use when command sections don't specify one");
        _tooltips.SetToolTip(_txtSuperwdx64Path, "Path to SuperWDX64.wdx64 plugin for WDX expression support");
        _tooltips.SetToolTip(_cmbDebug, "Debug output level: 0 = off, 1 = basic, 2 = verbose");

        // Shell tab tooltips
        _tooltips.SetToolTip(_lstShells, "List of defined shell profiles ([shell.Name] sections)");
        _tooltips.SetToolTip(_txtShellExt, "Script file suffix for generated files (e.g., cmd, ps1, bat)");
        _tooltips.SetToolTip(_txtShellExec, "Command to execute scripts (use $o for script path). E.g.: cmd.exe /c \"$o\"");
        _tooltips.SetToolTip(_txtShellEditor, "Shell-specific editor override");
        _tooltips.SetToolTip(_grpShellOutputType, "Output encoding: Ansi, Utf-8, or Utf-16LE");
        _tooltips.SetToolTip(_txtShellEscape, "escape= : first char is the escape char, remaining chars are escaped by prepending it (escape char doubles). E.g.: \\''\"`  or just \"\" to double every double quote");
        _tooltips.SetToolTip(_txtShellReplace, "replace= : one line per 'replace=' key; each line holds s1 r1 s2 r2 ... pairs split on spaces. A \"\" pair = one literal '\"', '\" \"' = one space. Applied in order, before escape");
        _tooltips.SetToolTip(_txtShellIni, "Shell-specific INI directives (one per line)");

        // Command tab tooltips
        _tooltips.SetToolTip(_lstCommands, "List of defined command sections");
        _tooltips.SetToolTip(_txtCmdShell, "Shell profile name or extension to use for this command");
        _tooltips.SetToolTip(_txtCmdPre, "Commands executed before the loop (one directive per line)");
        _tooltips.SetToolTip(_txtCmdCmd, "Main loop command with token expansion. Hover over a token for help; press F1 for CHM help.");
        _tooltips.SetToolTip(_txtCmdEnd, "Commands executed after the loop");
        _tooltips.SetToolTip(_txtCmdIni, "INI directives with syntax highlighting. Hover over directives for help.");

        // Help tab tooltips
        _tooltips.SetToolTip(_lstHelpPages, "Select a help topic to view");
    }

    /// <summary>
    /// Events for the listener. The two selection events carry the newly selected list item, or
    /// null when nothing is selected; the rest carry no data.
    /// </summary>
    public event Action? BrowseIniRequested;
    public event Action? LoadRequested;
    public event Action? SaveRequested;
    public event Action? BrowseActiveExeRequested;
    public event Action? BrowseWdxRequested;
    public event Action? AddShellRequested;
    public event Action? RemoveShellRequested;
    public event Action<string?>? ShellSelectionChanged;
    public event Action? ShellFieldsEdited;
    public event Action? AddCommandRequested;
    public event Action? RemoveCommandRequested;
    public event Action<string?>? CommandSelectionChanged;
    public event Action? CommandFieldsEdited;
    public event Action? RunCommandTestRequested;

    public string IniPath
    {
        get => _txtIniPath.Text;
        // Each assignment through this property also stores the path via ThemeManager.SaveIniPath.
        // Typing into the box does not, because that never passes through the setter.
        set { _txtIniPath.Text = value; ThemeManager.SaveIniPath(value); }
    }

    public string ActiveExePathText
    {
        get => _txtActiveExePath.Text;
        set => _txtActiveExePath.Text = value;
    }

    public string DefaultEditorText
    {
        get => _txtDefaultEditor.Text;
        set => _txtDefaultEditor.Text = value;
    }

    public string DefaultShellText
    {
        get => _txtDefaultShell.Text;
        set => _txtDefaultShell.Text = value;
    }

    public string Superwdx64PathText
    {
        get => _txtSuperwdx64Path.Text;
        set => _txtSuperwdx64Path.Text = value;
    }

    public string DebugText
    {
        // Falls back to "0" when the combo box has no selection.
        get => (_cmbDebug.SelectedItem as string) ?? "0";
        set
        {
            // Accepts only "0", "1" or "2" after trimming. For example " 2 " selects "2", while
            // "3", text or null all select "0", so the combo box never shows another value.
            var trimmed = value?.Trim() ?? "0";
            _cmbDebug.SelectedItem = trimmed is "0" or "1" or "2" ? trimmed : "0";
        }
    }

    public string? SelectedShellName
    {
        get => _lstShells.SelectedItem as string;
        set
        {
            // Selecting an item raises SelectedIndexChanged right away. The flag is raised around
            // the assignment so the list handler does not send ShellSelectionChanged back to the
            // caller who set it.
            _suppressSelectionEvents = true;
            _lstShells.SelectedItem = value;
            _suppressSelectionEvents = false;
        }
    }

    public string? SelectedCommandName
    {
        get => _lstCommands.SelectedItem as string;
        set
        {
            // Same guard as SelectedShellName; both lists share _suppressSelectionEvents.
            _suppressSelectionEvents = true;
            _lstCommands.SelectedItem = value;
            _suppressSelectionEvents = false;
        }
    }

    public string ShellOutputTypeText
    {
        get
        {
            var selected = _grpShellOutputType.Controls
                .OfType<RadioButton>().FirstOrDefault(r => r.Checked);
            // Removes spaces and lowercases the checked button's text, so "Utf-8" reads as "utf-8"
            // and "Utf-16LE" as "utf-16le". With no button checked the result is "ansi".
            return selected?.Text.Replace(" ", "").ToLowerInvariant() ?? "ansi";
        }
        set
        {
            // Hyphens are removed from both sides before comparing, so "utf-8" and "utf8" both
            // check Utf-8, and "UTF-16LE" and the documented "utf16" check Utf-16LE. A value that
            // matches no button leaves all three unchecked, and the getter then reports "ansi".
            // Null is treated as "ansi".
            var v = value?.Replace("-", "").ToLowerInvariant() ?? "ansi";
            foreach (var rb in _grpShellOutputType.Controls.OfType<RadioButton>())
            {
                var text = rb.Text.Replace(" ", "").Replace("-", "").ToLowerInvariant();
                rb.Checked = text == v || text == v + "le";
            }
        }
    }

    public ShellEditModel ShellEditor
    {
        // Builds a new snapshot of the seven shell fields on each read; changing the returned
        // object does not change the form.
        get => new()
        {
            Extension = _txtShellExt.Text,
            Exec = _txtShellExec.Text,
            Editor = _txtShellEditor.Text,
            OutputType = ShellOutputTypeText,
            Escape = _txtShellEscape.Text,
            ReplaceLinesText = _txtShellReplace.Text,
            IniDirectivesText = _txtShellIni.Text
        };
        set
        {
            // The whole write is bracketed by the flag. Seven field changes, including the radio
            // buttons toggled through ShellOutputTypeText, would otherwise raise ShellFieldsEdited
            // many times for one load. The value must not be null, since its members are read
            // directly.
            _suppressShellFieldEvents = true;
            _txtShellExt.Text = value.Extension;
            _txtShellExec.Text = value.Exec;
            _txtShellEditor.Text = value.Editor;
            ShellOutputTypeText = value.OutputType;
            _txtShellEscape.Text = value.Escape;
            _txtShellReplace.Text = value.ReplaceLinesText;
            _txtShellIni.Text = value.IniDirectivesText;
            _suppressShellFieldEvents = false;
        }
    }

    public CommandEditModel CommandEditor
    {
        // A new snapshot on each read, taken from the editor controls' EditorText and the shell
        // selector box.
        get => new()
        {
            ShellSelector = _txtCmdShell.Text,
            IniDirectivesText = _txtCmdIni.EditorText,
            PreText = _txtCmdPre.EditorText,
            CmdText = _txtCmdCmd.EditorText,
            EndText = _txtCmdEnd.EditorText
        };
        set
        {
            // Same bracketing as ShellEditor, so filling the five command fields raises no
            // CommandFieldsEdited.
            _suppressCommandFieldEvents = true;
            _txtCmdShell.Text = value.ShellSelector;
            _txtCmdIni.EditorText = value.IniDirectivesText;
            _txtCmdPre.EditorText = value.PreText;
            _txtCmdCmd.EditorText = value.CmdText;
            _txtCmdEnd.EditorText = value.EndText;
            _suppressCommandFieldEvents = false;
        }
    }

    /// <summary>
    /// Rebuilds the list without firing selection events. The old selection is read first, and put
    /// back only if it is non-blank and still among the new names. For example, with "ps" selected,
    /// the names ["cmd", "ps"] keep "ps" selected silently, while ["cmd"] leaves nothing selected
    /// and still raises no event.
    /// </summary>
    public void SetShellNames(IReadOnlyList<string> names)
    {
        var current = SelectedShellName;
        _suppressSelectionEvents = true;
        // BeginUpdate and EndUpdate stop the list box from redrawing for each item added.
        _lstShells.BeginUpdate();
        _lstShells.Items.Clear();
        foreach (var n in names)
        {
            _lstShells.Items.Add(n);
        }
        if (!string.IsNullOrWhiteSpace(current) && _lstShells.Items.Contains(current))
        {
            _lstShells.SelectedItem = current;
        }
        _lstShells.EndUpdate();
        _suppressSelectionEvents = false;
    }

    /// <summary>
    /// Same rebuild-and-restore logic as SetShellNames, applied to the command list.
    /// </summary>
    public void SetCommandNames(IReadOnlyList<string> names)
    {
        var current = SelectedCommandName;
        _suppressSelectionEvents = true;
        _lstCommands.BeginUpdate();
        _lstCommands.Items.Clear();
        foreach (var n in names)
        {
            _lstCommands.Items.Add(n);
        }
        if (!string.IsNullOrWhiteSpace(current) && _lstCommands.Items.Contains(current))
        {
            _lstCommands.SelectedItem = current;
        }
        _lstCommands.EndUpdate();
        _suppressSelectionEvents = false;
    }

    public void SetStatus(string message) => _lblStatus.Text = message;

    /// <summary>
    /// Shows "(modified)" in the label under the shell list when dirty, and an empty label
    /// otherwise.
    /// </summary>
    public void SetShellDirty(bool dirty) => _lblShellDirty.Text = dirty ? "(modified)" : string.Empty;

    public void SetCommandDirty(bool dirty) => _lblCommandDirty.Text = dirty ? "(modified)" : string.Empty;

    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled. The given path fills the file
    /// name box even when it is empty.
    /// </summary>
    public string? BrowseIniFile(string initialPath)
    {
        using var dlg = new OpenFileDialog();
        dlg.Filter = "INI files (*.ini)|*.ini|All files (*.*)|*.*";
        dlg.FileName = initialPath;
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    public string? BrowseExeFile(string initialPath)
    {
        using var dlg = new OpenFileDialog();
        // The first filter entry matches only a file named exactly utcbl64.exe; the other entries
        // widen the choice.
        dlg.Filter = "utcbl64 executable (utcbl64.exe)|utcbl64.exe|Executable files (*.exe)|*.exe|All files (*.*)|*.*";
        dlg.Title = "Select active utcbl64.exe";
        // Unlike BrowseIniFile, a blank start path is not put into the dialog.
        if (!string.IsNullOrWhiteSpace(initialPath))
        {
            dlg.FileName = initialPath;
        }

        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    public string? BrowseWdxFile(string initialPath)
    {
        using var dlg = new OpenFileDialog();
        dlg.Filter = "WDX64 plugin (*.wdx64)|*.wdx64|All files (*.*)|*.*";
        dlg.Title = "Select SuperWDX64 plugin path";
        if (!string.IsNullOrWhiteSpace(initialPath))
        {
            dlg.FileName = initialPath;
        }

        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    public string? PromptForText(string title, string prompt, string defaultValue)
    {
        // InputBox returns an empty string when cancelled, so cancel and blank or whitespace-only
        // input both come back as null.
        var value = Microsoft.VisualBasic.Interaction.InputBox(prompt, title, defaultValue);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// The caller reads the DialogResult; here only Yes or No can come back.
    /// </summary>
    public DialogResult ConfirmYesNo(string title, string message)
        => MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

    public DialogResult ConfirmYesNoCancel(string title, string message)
        => MessageBox.Show(this, message, title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

    public void ShowError(string title, string message)
        => MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>
    /// Shows text in a modal, read-only, non-wrapping window. The font and form are disposed by the
    /// using statements once the dialog closes, and the text box goes with the form.
    /// </summary>
    public void ShowCommandTestOutput(string commandName, string output)
    {
        using var font = new Font("Consolas", 9f);
        using var form = new Form
        {
            Text = $"Command Test: {commandName}",
            Width = 800,
            Height = 500,
            StartPosition = FormStartPosition.CenterParent
        };

        var txt = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = font,
            Dock = DockStyle.Fill,
            Text = output
        };

        form.Controls.Add(txt);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Lays out the top bar with absolute pixel positions. The 46-pixel panel height matches the
    /// first row of the constructor's root layout.
    /// </summary>
    private Control BuildTopPanel()
    {
        var panel = new Panel { Dock = DockStyle.Top, Height = 46 };

        var lblIni = new Label { Text = "INI file:", Left = 10, Top = 14, Width = 52 };
        panel.Controls.Add(lblIni);

        _txtIniPath.Left = 66;
        _txtIniPath.Top = 10;
        _txtIniPath.Width = 700;
        panel.Controls.Add(_txtIniPath);

        var btnBrowse = new Button { Text = "Browse", Left = 774, Top = 9, Width = 75 };
        // The Browse, Load and Save buttons only raise events; the listener does the file work and
        // writes results back through IniPath and SetStatus.
        btnBrowse.Click += (_, _) => BrowseIniRequested?.Invoke();
        panel.Controls.Add(btnBrowse);

        var btnLoad = new Button { Text = "Load", Left = 854, Top = 9, Width = 75 };
        btnLoad.Click += (_, _) => LoadRequested?.Invoke();
        panel.Controls.Add(btnLoad);

        var btnSave = new Button { Text = "Save", Left = 934, Top = 9, Width = 75 };
        btnSave.Click += (_, _) => SaveRequested?.Invoke();
        panel.Controls.Add(btnSave);

        _lblStatus.Left = 1020;
        _lblStatus.Top = 14;
        _lblStatus.Width = 120;
        _lblStatus.Text = "Ready";
        panel.Controls.Add(_lblStatus);

        _btnTheme.Text = ThemeManager.IsDark ? "☀️" : "🌙";
        _btnTheme.Left = 1148;
        _btnTheme.Top = 9;
        _btnTheme.Width = 32;
        _btnTheme.Height = 28;
        // Toggle only switches the theme. The button glyph changes in the ThemeChanged handler
        // subscribed in the constructor.
        _btnTheme.Click += (_, _) => ThemeManager.Toggle();
        panel.Controls.Add(_btnTheme);

        return panel;
    }

    /// <summary>
    /// Builds the Defaults tab with absolute positions. It seeds the default shell with "cmd" and
    /// the debug level with "0" until values are loaded.
    /// </summary>
    private TabPage BuildDefaultsTab()
    {
        var tab = new TabPage("Defaults");

        var lblExe = new Label { Text = "Active utcbl64.exe", Left = 18, Top = 24, Width = 140 };
        tab.Controls.Add(lblExe);

        _txtActiveExePath.Left = 18;
        _txtActiveExePath.Top = 48;
        _txtActiveExePath.Width = 700;
        tab.Controls.Add(_txtActiveExePath);

        var btnBrowseExe = new Button { Text = "Browse...", Left = 726, Top = 46, Width = 92 };
        btnBrowseExe.Click += (_, _) => BrowseActiveExeRequested?.Invoke();
        tab.Controls.Add(btnBrowseExe);

        var lblEditor = new Label { Text = "Default editor", Left = 18, Top = 86, Width = 120 };
        tab.Controls.Add(lblEditor);

        _txtDefaultEditor.Left = 18;
        _txtDefaultEditor.Top = 110;
        _txtDefaultEditor.Width = 800;
        tab.Controls.Add(_txtDefaultEditor);

        var lblShell = new Label { Text = "Default shell", Left = 18, Top = 148, Width = 120 };
        tab.Controls.Add(lblShell);

        _txtDefaultShell.Left = 18;
        _txtDefaultShell.Top = 172;
        _txtDefaultShell.Width = 220;
        _txtDefaultShell.Text = "cmd";
        tab.Controls.Add(_txtDefaultShell);

        var lblShellHelp = new Label
        {
            Text = "Used when a command section has no shell= directive.",
            Left = 248,
            Top = 176,
            Width = 420
        };
        tab.Controls.Add(lblShellHelp);

        var lblWdx = new Label { Text = "SuperWDX64 plugin path (.wdx64)", Left = 18, Top = 210, Width = 240 };
        tab.Controls.Add(lblWdx);

        _txtSuperwdx64Path.Left = 18;
        _txtSuperwdx64Path.Top = 234;
        _txtSuperwdx64Path.Width = 700;
        tab.Controls.Add(_txtSuperwdx64Path);

        var btnBrowseWdx = new Button { Text = "Browse...", Left = 726, Top = 232, Width = 92 };
        btnBrowseWdx.Click += (_, _) => BrowseWdxRequested?.Invoke();
        tab.Controls.Add(btnBrowseWdx);

        var lblDebug = new Label { Text = "Debug level", Left = 18, Top = 274, Width = 120 };
        tab.Controls.Add(lblDebug);

        _cmbDebug.Left = 18;
        _cmbDebug.Top = 298;
        _cmbDebug.Width = 80;
        _cmbDebug.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbDebug.Items.AddRange(new[] { "0", "1", "2" });
        // Selecting index 0 here makes DebugText return "0" before anything is loaded.
        _cmbDebug.SelectedIndex = 0;
        _cmbDebug.SelectedIndexChanged += (_, _) => { };
        tab.Controls.Add(_cmbDebug);

        var lblDebugHelp = new Label
        {
            Text = "0 = off, 1 = basic, 2 = verbose.",
            Left = 108,
            Top = 302,
            Width = 260
        };
        tab.Controls.Add(lblDebugHelp);

        // F1 on each field opens its own CHM keyword; the keywords are the directive names used in
        // the INI.
        BindFieldHelp(_txtActiveExePath, "utcbl64 executable");
        BindFieldHelp(_txtDefaultEditor, "editor");
        BindFieldHelp(_txtDefaultShell, "shell");
        BindFieldHelp(_txtSuperwdx64Path, "superwdx64");
        BindFieldHelp(_cmbDebug, "debug");

        return tab;
    }

    /// <summary>
    /// Builds the optional Test tab. Its inputs are locals captured by the click handlers, and all
    /// results appear in the output box at the bottom. The temp INI path is fixed, so each
    /// generation overwrites the same file.
    /// </summary>
    private TabPage BuildTestTab()
    {
        var tab = new TabPage("Test");

        var panel = new Panel { Dock = DockStyle.Top, Height = 262, Padding = new Padding(0) };
        tab.Controls.Add(panel);

        var lblFile = new Label { Text = "FileList:", Left = 12, Top = 14, Width = 56 };
        panel.Controls.Add(lblFile);

        // Looks for wl.lst four levels above the output folder. For an output folder like
        // R\src\bin\Debug\net48\ this resolves to R\wl.lst.
        var defaultInput = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "wl.lst");
        var txtFile = new TextBox
        {
            Left = 72,
            Top = 10,
            Width = 764,
            Text = File.Exists(defaultInput) ? Path.GetFullPath(defaultInput) : IniPath
        };
        panel.Controls.Add(txtFile);

        var btnBrowseFile = new Button { Text = "Browse...", Left = 844, Top = 8, Width = 90 };
        btnBrowseFile.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog();
            dlg.Filter = "List/Text files (*.lst;*.txt)|*.lst;*.txt|All files (*.*)|*.*";
            dlg.Title = "Select input file list for single test";
            dlg.FileName = txtFile.Text;
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                txtFile.Text = dlg.FileName;
            }
        };
        panel.Controls.Add(btnBrowseFile);

        var lblExpr = new Label { Text = "Wdx expr:", Left = 12, Top = 48, Width = 56 };
        panel.Controls.Add(lblExpr);

        var txtExpr = new TextBox
        {
            Left = 72,
            Top = 44,
            Width = 862,
            Text = "%Name@ShellDetails%"
        };
        panel.Controls.Add(txtExpr);

        var lblParams = new Label { Text = "Params:", Left = 12, Top = 82, Width = 56 };
        panel.Controls.Add(lblParams);

        var txtParams = new TextBox
        {
            Left = 72,
            Top = 78,
            Width = 862,
            Text = string.Empty
        };
        panel.Controls.Add(txtParams);

        var lblCmd = new Label { Text = "Cmd line:", Left = 12, Top = 116, Width = 56 };
        panel.Controls.Add(lblCmd);

        var txtCmd = new TextBox
        {
            Left = 72,
            Top = 112,
            Width = 862,
            Text = string.Empty
        };
        panel.Controls.Add(txtCmd);

        var lblTmp = new Label { Text = "TmpIni:", Left = 12, Top = 150, Width = 56 };
        panel.Controls.Add(lblTmp);

        // A fixed folder under the user's temp directory; GenerateTempIniBodyAndSave creates it on
        // demand.
        var tempDir = Path.Combine(Path.GetTempPath(), "utcbl64-mgr-single-test");
        var txtTmpIni = new TextBox
        {
            Left = 72,
            Top = 146,
            Width = 764,
            ReadOnly = true,
            Text = Path.Combine(tempDir, "utcbl64-single-test.ini")
        };
        panel.Controls.Add(txtTmpIni);

        var btnGenerate = new Button { Text = "Generate+Edit tmpIni", Left = 844, Top = 144, Width = 140 };
        panel.Controls.Add(btnGenerate);

        var lblHelp = new Label
        {
            Text = "Single Test runs: utcbl64 -ixI <tmpIni> <FileList> My_Test <params>. If 'cmd line' is set it is used as cmd=, otherwise cmd=echo <wdx expr>.",
            Left = 12,
            Top = 180,
            Width = 980,
            Height = 32
        };
        panel.Controls.Add(lblHelp);

        var btnEditIni = new Button { Text = "Full edit INI", Left = 12, Top = 216, Width = 120 };
        panel.Controls.Add(btnEditIni);

        var btnRun = new Button { Text = "Single Test", Left = 140, Top = 216, Width = 120 };
        panel.Controls.Add(btnRun);

        var btnExplain = new Button { Text = "Explain", Left = 268, Top = 216, Width = 120 };
        panel.Controls.Add(btnExplain);
        _tooltips.SetToolTip(btnExplain, "Generate a small HTML report explaining each directive of the temporary INI");

        var btnRunCommand = new Button { Text = "Test Command", Left = 396, Top = 216, Width = 120 };
        panel.Controls.Add(btnRunCommand);
        _tooltips.SetToolTip(btnRunCommand, "Run the currently selected command from the Command tab with -dxI and capture output");

        // This button only raises RunCommandTestRequested, unlike the other Test buttons, which do
        // their work in this method.
        btnRunCommand.Click += (_, _) => RunCommandTestRequested?.Invoke();

        BindFieldHelp(txtFile, "input list");
        // The help lookup is case-insensitive, so "SuperWDX" and the lowercase keyword used
        // elsewhere name the same CHM entry.
        BindFieldHelp(txtExpr, "SuperWDX");
        BindFieldHelp(txtParams, "parameters");
        BindFieldHelp(txtCmd, "cmd");
        BindFieldHelp(txtTmpIni, "ini");

        _tooltips.SetToolTip(txtFile, "Input file list (.lst or .txt) containing items to process");
        _tooltips.SetToolTip(txtExpr, "WDX expression to evaluate for each item (e.g., %Name@ShellDetails%)");
        _tooltips.SetToolTip(txtParams, "Optional parameters to pass to the command");
        _tooltips.SetToolTip(txtCmd, "Arbitrary command line written as cmd= in [My_Test]. When non-empty, overrides the wdx expr echo. Supports $-token expansion.");
        _tooltips.SetToolTip(txtTmpIni, "Generated temporary INI file path (read-only)");

        var output = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = new Font("Consolas", 9f)
        };
        tab.Controls.Add(output);
        // Docked after the top panel, so the panel does not cover the first lines of output.
        output.BringToFront();

        btnEditIni.Click += (_, _) =>
        {
            // Opens the INI named in the top bar, not the temp file, using the default editor
            // command. The path must exist after trimming.
            var ini = IniPath.Trim();
            if (string.IsNullOrWhiteSpace(ini) || !File.Exists(ini))
            {
                output.Text = "Select and load a valid INI before using Full edit INI.";
                return;
            }

            if (!TryOpenInEditor(DefaultEditorText, ini, out var openErr))
            {
                output.Text = openErr;
            }
        };

        // Writes the temp INI and returns its path. A non-blank cmd line box wins; otherwise the
        // command is "echo" plus the WDX expression, and a blank expression becomes
        // %Name@ShellDetails%. For example, empty cmd and expr boxes give "cmd=echo
        // %Name@ShellDetails%". File errors are thrown to the calling handler.
        string GenerateTempIniBodyAndSave()
        {
            // Needed because File.WriteAllText does not create missing folders; it does nothing if
            // the folder already exists.
            Directory.CreateDirectory(tempDir);
            var tempIni = txtTmpIni.Text.Trim();

            string cmdLine;
            var cmdText = txtCmd.Text.Trim();
            if (!string.IsNullOrWhiteSpace(cmdText))
            {
                cmdLine = cmdText;
            }
            else
            {
                var expr = txtExpr.Text.Trim();
                if (string.IsNullOrWhiteSpace(expr))
                {
                    expr = "%Name@ShellDetails%";
                }

                cmdLine = "echo " + expr;
            }

            // A blank plugin path falls back to superwdx64.wdx64 next to the running program.
            // Whether that file exists is not checked.
            var superwdx64Path = Superwdx64PathText.Trim();
            if (string.IsNullOrWhiteSpace(superwdx64Path))
            {
                superwdx64Path = Path.Combine(AppContext.BaseDirectory, "superwdx64.wdx64");
            }

            // Fixed template with CRLF line endings. Both [default] and [My_Test] select the dummy
            // shell, whose exec runs the generated script through cmd.exe with $o. The editor line
            // is left out when no default editor is set.
            var body = "; Managed by utcbl64_manager Test pane\r\n" +
                       "[default]\r\n" +
                       "shell=dummy\r\n" +
                       (string.IsNullOrWhiteSpace(DefaultEditorText) ? string.Empty : $"editor={DefaultEditorText.Trim()}\r\n") +
                       $"superwdx64={superwdx64Path}\r\n\r\n" +
                       "[shell.dummy]\r\n" +
                       "extension=cmd\r\n" +
                       "exec=C:\\Windows\\System32\\cmd.exe /c $o\r\n" +
                       "output_type=ansi\r\n\r\n" +
                       "[My_Test]\r\n" +
                       "shell=dummy\r\n" +
                       "cmd=" + cmdLine + "\r\n";

            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(tempIni, body, new UTF8Encoding(true));
            return tempIni;
        }

        // Generates the file again on each click, overwriting earlier manual edits, then opens it
        // in the default editor. Generation or editor errors are shown in the output box instead
        // of being thrown.
        btnGenerate.Click += (_, _) =>
        {
            try
            {
                var tempIni = GenerateTempIniBodyAndSave();

                if (!TryOpenInEditor(DefaultEditorText, tempIni, out var openErr))
                {
                    output.Text = openErr;
                    return;
                }

                output.Text = $"Temporary ini generated and opened:{Environment.NewLine}{tempIni}";
            }
            catch (Exception ex)
            {
                output.Text = ex.Message;
            }
        };

        btnExplain.Click += (_, _) =>
        {
            try
            {
                var iniPath = txtTmpIni.Text.Trim();
                // An existing temp INI is explained as it is, so changes made in the editor show
                // up in the report. The file is generated only when missing.
                if (!File.Exists(iniPath))
                {
                    iniPath = GenerateTempIniBodyAndSave();
                }

                // GetDirectoryName returns null for a root path, and the temp folder is then used
                // for the report.
                var htmlPath = Path.Combine(Path.GetDirectoryName(iniPath) ?? tempDir, "utcbl64-single-test-explained.html");
                ExplainIniToHtml(iniPath, htmlPath);

                // With UseShellExecute on, the HTML file opens in whatever program Windows
                // associates with .html.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = htmlPath,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
                output.Text = $"Explanation report generated:{Environment.NewLine}{htmlPath}";
            }
            catch (Exception ex)
            {
                output.Text = ex.Message;
            }
        };

        // Async handler, so the UI stays usable while the process runs. Both the executable and
        // the list file must exist before anything is written. Unlike Explain, it always
        // regenerates the temp INI, so edits made to it by hand are replaced by the current box
        // values.
        btnRun.Click += async (_, _) =>
        {
            try
            {
                var exePath = ActiveExePathText.Trim();
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                {
                    output.Text = "Select a valid utcbl64.exe before running Single Test.";
                    return;
                }

                var inputFile = txtFile.Text.Trim();
                if (string.IsNullOrWhiteSpace(inputFile) || !File.Exists(inputFile))
                {
                    output.Text = "Select a valid FileList before running Single Test.";
                    return;
                }

                var tempIni = GenerateTempIniBodyAndSave();

                // Output is redirected so it can be shown in the box. The working directory is the
                // program folder, so relative paths inside the INI resolve from there.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = AppContext.BaseDirectory
                };
                // Passed in this order: -ixI, temp INI, list file, section name, then extra
                // parameters. "My_Test" must match the section written by
                // GenerateTempIniBodyAndSave. ArgumentList quotes each item on its own, so paths
                // with spaces stay single arguments.
                psi.ArgumentList.Add("-ixI");
                psi.ArgumentList.Add(tempIni);
                psi.ArgumentList.Add(inputFile);
                psi.ArgumentList.Add("My_Test");
                // SplitArgs turns the Params text into separate arguments, keeping quoted spaces
                // inside one argument.
                foreach (var arg in SplitArgs(txtParams.Text))
                {
                    psi.ArgumentList.Add(arg);
                }

                try
                {
                    using var process = System.Diagnostics.Process.Start(psi);
                    if (process is null)
                    {
                        output.Text = "Failed to start utcbl64.exe.";
                        return;
                    }

                    // Both streams are read before waiting for exit. A child that fills one pipe
                    // while the other is not being read would otherwise block, and
                    // WaitForExitAsync would never finish.
                    var stdoutTask = process.StandardOutput.ReadToEndAsync();
                    var stderrTask = process.StandardError.ReadToEndAsync();
                    // After each await the handler resumes on the UI thread, so setting
                    // output.Text afterwards needs no marshalling.
                    await process.WaitForExitAsync();

                    var stdout = await stdoutTask;
                    var stderr = await stderrTask;

                    // When both streams are blank, only the exit code is shown instead of two
                    // empty headed sections.
                    if (string.IsNullOrWhiteSpace(stdout) && string.IsNullOrWhiteSpace(stderr))
                    {
                        output.Text = $"Exit code: {process.ExitCode}{Environment.NewLine}(No stdout/stderr captured.)";
                        return;
                    }

                    output.Text = $"Exit code: {process.ExitCode}{Environment.NewLine}--- stdout ---{Environment.NewLine}{stdout}{Environment.NewLine}--- stderr ---{Environment.NewLine}{stderr}";
                }
                catch (Exception ex)
                {
                    output.Text = ex.Message;
                }
            }
            catch (Exception ex)
            {
                output.Text = ex.Message;
            }
        };

        return tab;
    }

    /// <summary>
    /// Builds the Help tab. A status box reports CHM actions, and a rich text box shows the
    /// Overview, Details and Sample texts of the chosen _topicHelp entry. Entering the tab the
    /// first time opens the CHM file on its own.
    /// </summary>
    private TabPage BuildHelpTab()
    {
        var tab = new TabPage("Help");

        var wrapper = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
        tab.Controls.Add(wrapper);

        var lblTitle = new Label
        {
            Text = "CHM Help",
            Left = 0,
            Top = 0,
            Width = 400,
            Height = 28,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold)
        };
        wrapper.Controls.Add(lblTitle);

        var lblHint = new Label
        {
            Text = "Open the compiled help file for formatted documentation.",
            Left = 0,
            Top = 34,
            Width = 760,
            Height = 24
        };
        wrapper.Controls.Add(lblHint);

        var lblTopic = new Label { Text = "Topic:", Left = 160, Top = 71, Width = 46 };
        wrapper.Controls.Add(lblTopic);

        var cmbTopic = new ComboBox
        {
            Left = 210,
            Top = 67,
            Width = 260,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // Keys are sorted with the default string comparer, so the combo box lists topics
        // alphabetically rather than in dictionary order.
        cmbTopic.Items.AddRange(_topicHelp.Keys.OrderBy(x => x).Cast<object>().ToArray());
        wrapper.Controls.Add(cmbTopic);

        var btnOpenHelp = new Button { Text = "Open CHM Help", Left = 0, Top = 66, Width = 140 };
        wrapper.Controls.Add(btnOpenHelp);

        var btnOpenTopic = new Button { Text = "Open Topic in CHM", Left = 480, Top = 66, Width = 140 };
        wrapper.Controls.Add(btnOpenTopic);

        var txtStatus = new TextBox
        {
            Left = 0,
            Top = 108,
            Width = 980,
            Height = 120,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9f),
            Text = "Press 'Open CHM Help' to launch formatted help."
        };
        wrapper.Controls.Add(txtStatus);

        var txtTopic = new RichTextBox
        {
            Left = 0,
            Top = 236,
            Width = 980,
            Height = 332,
            ReadOnly = true,
            DetectUrls = true,
            Font = new Font("Segoe UI", 10f),
            BackColor = SystemColors.Window
        };
        wrapper.Controls.Add(txtTopic);

        // Made once: the topic box keeps the fonts of its runs.
        var headingFont = new Font(txtTopic.Font, FontStyle.Bold);
        var bodyFont = new Font(txtTopic.Font, FontStyle.Regular);

        // Clears the box, then writes three headed parts. SelectionFont is set before each
        // AppendText so the appended text takes that font: bold headings, regular bodies. A blank
        // or unknown key shows "No topic selected."
        void ShowTopic(string? topicKey)
        {
            txtTopic.Clear();
            if (string.IsNullOrWhiteSpace(topicKey) || !_topicHelp.TryGetValue(topicKey, out var info))
            {
                txtTopic.Text = "No topic selected.";
                return;
            }

            txtTopic.SelectionFont = headingFont;
            txtTopic.AppendText("Overview\r\n");
            txtTopic.SelectionFont = bodyFont;
            txtTopic.AppendText(info.Overview + "\r\n\r\n");

            txtTopic.SelectionFont = headingFont;
            txtTopic.AppendText("Details\r\n");
            txtTopic.SelectionFont = bodyFont;
            txtTopic.AppendText(info.Details + "\r\n\r\n");

            txtTopic.SelectionFont = headingFont;
            txtTopic.AppendText("Sample\r\n");
            txtTopic.SelectionFont = bodyFont;
            txtTopic.AppendText(info.Sample + "\r\n");
        }

        // The handler is attached before index 0 is selected, so the first topic is displayed as
        // soon as the tab is built.
        cmbTopic.SelectedIndexChanged += (_, _) => ShowTopic(cmbTopic.SelectedItem as string);
        if (cmbTopic.Items.Count > 0)
        {
            cmbTopic.SelectedIndex = 0;
        }

        void OpenChmDocumentation()
        {
            // The location is resolved again on each call, so a CHM file added while the program
            // runs is picked up.
            var chmPath = ResolveChmHelpPath();

            if (chmPath is null)
            {
                txtStatus.Text = $"CHM help file was not found. Expected one of:{Environment.NewLine}- docs/utcbl64.chm{Environment.NewLine}- test/<Configuration>/utcbl64.chm{Environment.NewLine}- ManagerUiMvc/bin/<Configuration>/utcbl64.chm";
                return;
            }

            try
            {
                Help.ShowHelp(this, chmPath);

                txtStatus.Text = $"CHM help launched:{Environment.NewLine}{chmPath}";
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Failed to open CHM help:{Environment.NewLine}{ex.Message}{Environment.NewLine}{Environment.NewLine}Path:{Environment.NewLine}{chmPath}";
            }
        }

        void OpenSelectedTopicInChm()
        {
            var keyword = cmbTopic.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(keyword))
            {
                txtStatus.Text = "Select a topic first.";
                return;
            }

            // Failures are reported by ShowChmKeywordHelp in the top status label; this box shows
            // only which keyword was requested.
            ShowChmKeywordHelp(keyword);
            txtStatus.Text = $"Opened CHM topic for keyword: {keyword}";
        }

        btnOpenHelp.Click += (_, _) => OpenChmDocumentation();
        btnOpenTopic.Click += (_, _) => OpenSelectedTopicInChm();
        // Enter fires on each visit to the tab. The flag limits the automatic CHM launch to the
        // first one, and the buttons still work afterwards.
        tab.Enter += (_, _) =>
        {
            if (_helpTabOpened)
            {
                return;
            }

            _helpTabOpened = true;
            OpenChmDocumentation();
        };

        return tab;
    }

    private void UpdateHelpPage()
        {
        var selected = _lstHelpPages.SelectedItem as string;
        _txtHelpPage.Text = selected != null && _helpPages.TryGetValue(selected, out var text)
            ? text
            : string.Empty;
    }

    /// <summary>
    /// Tries the fixed locations in order and returns the first that exists, or null when none
    /// does. For example, a docs copy four levels above the program folder wins over one next to
    /// the executable.
    /// </summary>
    private static string? ResolveChmHelpPath()
    {
        var chmCandidates = new[]
        {
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "docs", "utcbl64.chm")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "utcbl64.chm")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "test", "Debug", "utcbl64.chm")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "test", "Release", "utcbl64.chm"))
        };

        foreach (var candidate in chmCandidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// HelpRequested fires when F1 is pressed on the focused control. Marking it handled stops the
    /// request from bubbling up to parent controls.
    /// </summary>
    private void BindFieldHelp(Control control, string keyword)
    {
        control.HelpRequested += (_, ev) =>
        {
            ShowChmKeywordHelp(keyword);
            ev.Handled = true;
        };
    }

    /// <summary>
    /// Results go to the top status label, never to a dialog. If the keyword-index lookup throws,
    /// the CHM file is opened at its start page instead; if that throws too, the label reads "Help
    /// failed".
    /// </summary>
    private void ShowChmKeywordHelp(string keyword)
    {
        var chmPath = ResolveChmHelpPath();
        if (chmPath is null)
        {
            _lblStatus.Text = "CHM not found";
            return;
        }

        try
        {
            Help.ShowHelp(this, chmPath, HelpNavigator.KeywordIndex, keyword);
            _lblStatus.Text = $"Help: {keyword}";
        }
        catch
        {
            try
            {
                Help.ShowHelp(this, chmPath);
                _lblStatus.Text = "Help opened";
            }
            catch
            {
                _lblStatus.Text = "Help failed";
            }
        }
    }

    private void MainForm_KeyDown(object? sender, KeyEventArgs e)
    {
        // Shift+F1 opens help for the current tab by its position: index 0 opens "tab_defaults"
        // and index 3 opens "tab_test". Handled is set only when the index is within the four
        // entries; plain F1 is left to the per-field HelpRequested handlers.
        if (e.Shift && e.KeyCode == Keys.F1)
        {
            var activeTab = _tabs.SelectedIndex;
            string[] tabTopics = ["tab_defaults", "tab_shells", "tab_command", "tab_test"];
            if (activeTab >= 0 && activeTab < tabTopics.Length)
            {
                ShowChmKeywordHelp(tabTopics[activeTab]);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// The required init-only members force every _topicHelp entry to provide all three texts.
    /// </summary>
    private sealed class HelpTopicContent
    {
        public required string Overview { get; init; }
        public required string Details { get; init; }
        public required string Sample { get; init; }
    }

    /// <summary>
    /// Looked up by the trimmed text before the first '=' on a line, ignoring case. The texts are
    /// inserted into the HTML report as written, so they must remain valid HTML fragments.
    /// </summary>
    private static readonly Dictionary<string, string> DirectiveExplanations = new(StringComparer.OrdinalIgnoreCase)
    {
        ["shell"] = "Selects the shell profile (name of a [shell.<name>] section) used to execute the cmd= script.",
        ["editor"] = "Editor command used to open ini/script files. Use $f as the file path placeholder.",
        ["superwdx64"] = "Absolute or relative path to the SuperWDX64.wdx64 plugin used to evaluate %Field@Plugin% expressions.",
        ["extension"] = "File suffix of the temporary script produced for this shell (e.g. cmd, ps1, bat).",
        ["exec"] = "Command line used to run the temporary script. $o is replaced by the script path.",
        ["output_type"] = "Encoding of the script file and captured output: ansi, utf-8 or utf-16le.",
        ["escape"] = "Per-shell escaping of expanded token values: first char of the value is the escape char, remaining chars are escaped by prepending it; the escape char itself is doubled. Examples: escape=\"\" doubles every '\"', escape=\\'\"`^ backslash-escapes '\\'' '`' '\"' '^'.",
        ["replace"] = "Per-shell replacement schemes applied to expanded token values: replace=<s1> <r1> <s2> <r2> ..., repeatable (lines accumulate), applied in order before escape=. Quote spaces with '\"' and emit '\"' chars via doubled \"\" pairs (\"\"\" = one '\"').",
        ["debug"] = "Debug output level: 0 = off, 1 = basic, 2 = verbose.",
        ["cmd"] = "Main per-item command. Tokens like $f, $i, $#S and %Field@Plugin% are expanded for each list item.",
        ["pre"] = "Commands executed once before the per-item loop.",
        ["end"] = "Commands executed once after the per-item loop.",
        ["ini"] = "Inline INI flags/directives for this section (e.g. d for debug). One per line.",
    };

    /// <summary>
    /// The "shell." entry is never matched by a full section name such as "shell.dummy";
    /// ExplainIniToHtml reads it directly for any section starting with that prefix.
    /// </summary>
    private static readonly Dictionary<string, string> SectionExplanations = new(StringComparer.OrdinalIgnoreCase)
    {
        ["default"] = "Default section: values used when not overridden by a shell or command section.",
        ["shell."] = "Shell profile section: defines how scripts are produced and executed for this shell.",
        ["my_test"] = "Command section invoked from the Manager Test pane. Runs cmd= for each item of FileList.",
    };

    /// <summary>
    /// Turns each INI line into a table row holding its 1-based number, the raw line and an
    /// explanation. Lines are sorted into blank, comment (';' or '#'), section header, key=value,
    /// or a bare flag. The last section header seen is remembered and put in front of each later
    /// key's explanation. File text is HTML-encoded; the dictionary texts are not.
    /// </summary>
    private static void ExplainIniToHtml(string iniPath, string htmlPath)
    {
        var lines = File.ReadAllLines(iniPath);
        var sb = new StringBuilder();
        sb.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\"><title>utcbl64 tmpIni explained</title>");
        sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:18px;color:#222}");
        sb.AppendLine("h1{font-size:18px;margin-bottom:4px}h2{font-size:14px;color:#0a5;margin-top:18px}");
        sb.AppendLine("table{border-collapse:collapse;width:100%;margin-top:6px}");
        sb.AppendLine("td,th{border:1px solid #ccc;padding:6px 8px;vertical-align:top;font-size:13px}");
        sb.AppendLine("th{background:#f0f0f0;text-align:left}");
        sb.AppendLine("code{font-family:Consolas,monospace;background:#f7f7f7;padding:1px 4px;border-radius:3px}");
        sb.AppendLine(".comment{color:#888;font-style:italic}.unknown{color:#a00}</style></head><body>");
        sb.Append("<h1>tmpIni Explanation</h1><div><code>").Append(System.Net.WebUtility.HtmlEncode(iniPath)).AppendLine("</code></div>");
        sb.AppendLine("<table><tr><th>#</th><th>Line</th><th>Explanation</th></tr>");

        var currentSection = "";
        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            var line = raw.Trim();
            string exp;
            string cls = "";

            if (string.IsNullOrWhiteSpace(line))
            {
                exp = "Blank line.";
                cls = "comment";
            }
            else if (line.StartsWith(";") || line.StartsWith("#"))
            {
                exp = "Comment.";
                cls = "comment";
            }
            else if (line.StartsWith("[") && line.EndsWith("]"))
            {
                // Drops the brackets: "[shell.dummy]" gives "shell.dummy", which has no direct
                // entry and takes the prefix branch with profile name "dummy". "[]" gives an empty
                // name, explained as a command section.
                currentSection = line[1..^1];
                if (SectionExplanations.TryGetValue(currentSection, out var sectionExplanation))
                {
                    exp = "Section: " + sectionExplanation;
                }
                else if (currentSection.StartsWith("shell.", StringComparison.OrdinalIgnoreCase))
                {
                    exp = "Section: " + SectionExplanations["shell."] + " (profile name = " + System.Net.WebUtility.HtmlEncode(currentSection[6..]) + ").";
                }
                else
                {
                    exp = "Command section: per-item commands invoked when '" + System.Net.WebUtility.HtmlEncode(currentSection) + "' is passed on the command line.";
                }
            }
            else
            {
                var eq = line.IndexOf('=');
                // Treats a missing '=' (-1) and a leading '=' (0) the same way. For example, "d"
                // and "=x" are both reported as inline flags.
                if (eq <= 0)
                {
                    exp = "Inline flag (no '=' on the line).";
                }
                else
                {
                    // Splits only at the first '=', so "exec=cmd /c a=b" gives key "exec" and
                    // value "cmd /c a=b".
                    var key = line[..eq].Trim();
                    var val = line[(eq + 1)..].Trim();
                    if (DirectiveExplanations.TryGetValue(key, out var directiveExplanation))
                    {
                        exp = $"<b>{System.Net.WebUtility.HtmlEncode(key)}</b> = <code>{System.Net.WebUtility.HtmlEncode(val)}</code><br/>{directiveExplanation}";
                    }
                    else
                    {
                        exp = $"<b>{System.Net.WebUtility.HtmlEncode(key)}</b> = <code>{System.Net.WebUtility.HtmlEncode(val)}</code><br/><span class=\"unknown\">Unknown directive.</span>";
                    }

                    // No prefix is added before the first section header, or after one whose name
                    // is empty.
                    if (!string.IsNullOrEmpty(currentSection))
                    {
                        exp = "[" + System.Net.WebUtility.HtmlEncode(currentSection) + "] " + exp;
                    }
                }
            }

            sb.Append("<tr><td>").Append(i + 1).Append("</td><td><code>")
              .Append(System.Net.WebUtility.HtmlEncode(raw))
              .Append("</code></td><td");
            if (!string.IsNullOrEmpty(cls))
            {
                sb.Append(" class=\"").Append(cls).Append("\"");
            }
            sb.Append('>').Append(exp).AppendLine("</td></tr>");
        }

        sb.AppendLine("</table></body></html>");
        // Written as UTF-8 with a byte-order mark, matching the charset declared in the page
        // header.
        File.WriteAllText(htmlPath, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Starts the editor on an existing file and returns without waiting for it. An empty template
    /// uses notepad. Each $f, in any case, becomes the quoted path; otherwise the quoted path is
    /// appended. For example, "code --wait $f" with C:\t\a.ini becomes code --wait "C:\t\a.ini".
    /// Errors come back through the out parameter.
    /// </summary>
    private static bool TryOpenInEditor(string editorTemplate, string filePath, out string error)
    {
        error = string.Empty;
        var normalizedFile = filePath.Trim();
        if (string.IsNullOrWhiteSpace(normalizedFile) || !File.Exists(normalizedFile))
        {
            error = "Editor target file does not exist.";
            return false;
        }

        string cmdLine;
        if (string.IsNullOrWhiteSpace(editorTemplate))
        {
            cmdLine = $"notepad.exe \"{normalizedFile}\"";
        }
        else if (editorTemplate.Contains("$f", StringComparison.OrdinalIgnoreCase))
        {
            // The replacement comes from a MatchEvaluator, so its text is inserted as is; a '$' in
            // the path is not read as a substitution pattern.
            cmdLine = Regex.Replace(editorTemplate, @"\$f", _ => "\"" + normalizedFile + "\"", RegexOptions.IgnoreCase);
        }
        else
        {
            cmdLine = editorTemplate + " \"" + normalizedFile + "\"";
        }

        try
        {
            // The line runs through cmd.exe /c with no console window, so templates can use shell
            // syntax. Success only means cmd.exe started.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c " + cmdLine,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            System.Diagnostics.Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Splits on whitespace outside double quotes and drops the quote characters; empty pieces are
    /// skipped. For example, "C:\Path With Spaces" /flag value gives three arguments, a"b c"d gives
    /// the single argument ab cd, and "" gives none. An unmatched quote keeps the rest of the text
    /// as one argument.
    /// </summary>
    private static List<string> SplitArgs(string argsText)
    {
        var parsed = new List<string>();
        if (string.IsNullOrWhiteSpace(argsText))
        {
            return parsed;
        }

        var current = new StringBuilder();
        var inQuotes = false;
        foreach (var ch in argsText)
        {
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (char.IsWhiteSpace(ch) && !inQuotes)
            {
                if (current.Length > 0)
                {
                    parsed.Add(current.ToString());
                    current.Clear();
                }

                continue;
            }

            current.Append(ch);
        }

        if (current.Length > 0)
        {
            parsed.Add(current.ToString());
        }

        return parsed;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Ignore cleanup failures.
        }
    }

    /// <summary>
    /// Builds the Shells tab: a fixed-width profile list with add and remove buttons on the left,
    /// and on the right a grid of fields above a multiline ini block that takes the remaining
    /// height.
    /// </summary>
    private TabPage BuildShellTab()
    {
        var tab = new TabPage("Shells");
        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 170, FixedPanel = FixedPanel.Panel1 };
        tab.Controls.Add(split);

        _lstShells.Dock = DockStyle.Fill;
        // Selections made by the view itself are filtered out by _suppressSelectionEvents; user
        // clicks send the new name, or null.
        _lstShells.SelectedIndexChanged += (_, _) =>
        {
            if (!_suppressSelectionEvents)
            {
                ShellSelectionChanged?.Invoke(_lstShells.SelectedItem as string);
            }
        };
        split.Panel1.Controls.Add(_lstShells);

        // Button panel with Add, Remove, and Dirty indicator
        var panelButtons = new Panel { Dock = DockStyle.Bottom, Height = 36 };
        split.Panel1.Controls.Add(panelButtons);

        var btnAdd = new Button { Text = "➕", Width = 24, Height = 24 };
        btnAdd.Click += (_, _) => AddShellRequested?.Invoke();
        panelButtons.Controls.Add(btnAdd);

        var btnRemove = new Button { Text = "🗑️", Width = 24, Height = 24 };
        btnRemove.Click += (_, _) => RemoveShellRequested?.Invoke();
        panelButtons.Controls.Add(btnRemove);

        _lblShellDirty.AutoSize = false;
        _lblShellDirty.Width = 84;
        _lblShellDirty.TextAlign = ContentAlignment.MiddleRight;
        panelButtons.Controls.Add(_lblShellDirty);

        // Centres the two 24-pixel buttons with a 4-pixel gap, clamping at 0 when the panel is too
        // narrow, and puts the dirty label 6 pixels from the right edge. For a 170-pixel panel,
        // (170 - 52) / 2 = 59 gives the left edge of the add button.
        void LayoutShellButtons()
        {
            var width = panelButtons.ClientSize.Width;
            var height = panelButtons.ClientSize.Height;
            var totalWidth = btnAdd.Width + 4 + btnRemove.Width;
            var left = (width - totalWidth) / 2;
            if (left < 0)
            {
                left = 0;
            }

            btnAdd.Left = left;
            btnAdd.Top = (height - btnAdd.Height) / 2;
            btnRemove.Left = btnAdd.Right + 4;
            btnRemove.Top = btnAdd.Top;

            _lblShellDirty.Top = (height - _lblShellDirty.Height) / 2;
            _lblShellDirty.Left = width - _lblShellDirty.Width - 6;
        }

        // Runs on each layout pass, so the positions follow when the panel is resized.
        panelButtons.Layout += (_, _) => LayoutShellButtons();

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 190,
            ColumnCount = 2,
            RowCount = 6
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Rows 0 to 3 hold extension, exec, editor and the output-type group; rows 4 and 5 are
        // added separately below.
        for (var i = 0; i < 4; i++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f)); // Escape
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f)); // Replace

        split.Panel2.Controls.Add(layout);

        AddLabeledSingleLine(layout, "Extension", 0, _txtShellExt);
        AddLabeledSingleLine(layout, "Exec", 1, _txtShellExec);
        AddLabeledSingleLine(layout, "Editor", 2, _txtShellEditor);

        // The button texts are what ShellOutputTypeText parses, so renaming them changes the
        // values read and the values matched. Ansi starts checked.
        _grpShellOutputType.Text = "Output_type";
        _grpShellOutputType.Height = 30;
        _grpShellOutputType.Dock = DockStyle.Top;
        var rbAnsi = new RadioButton { Text = "Ansi", Left = 10, Top = 12, Width = 60, Checked = true };
        var rbUtf8 = new RadioButton { Text = "Utf-8", Left = 75, Top = 12, Width = 60 };
        var rbUtf16 = new RadioButton { Text = "Utf-16LE", Left = 140, Top = 12, Width = 80 };
        _grpShellOutputType.Controls.Add(rbAnsi);
        _grpShellOutputType.Controls.Add(rbUtf8);
        _grpShellOutputType.Controls.Add(rbUtf16);
        layout.Controls.Add(_grpShellOutputType, 0, 3);
        layout.SetColumnSpan(_grpShellOutputType, 2);

        AddLabeledSingleLine(layout, "Escape", 4, _txtShellEscape);

        // Replace on its own row: multiline entry.
        var replaceLabel = new Label
        {
            Text = "Replace (one per line)",
            Anchor = AnchorStyles.Left,
            AutoSize = true,
            Margin = new Padding(3, 0, 3, 0)
        };
        _txtShellReplace.Multiline = true;
        _txtShellReplace.ScrollBars = ScrollBars.Vertical;
        _txtShellReplace.Dock = DockStyle.Fill;
        layout.Controls.Add(replaceLabel, 0, 5);
        layout.Controls.Add(_txtShellReplace, 1, 5);

        // Ini on its own block: multiline entry.
        var iniBlock = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0) };
        split.Panel2.Controls.Add(iniBlock);

        var iniLabel = new Label
        {
            Text = "Ini (one directive per line)",
            Dock = DockStyle.Top,
            Height = 20
        };
        iniBlock.Controls.Add(iniLabel);

        _txtShellIni.Multiline = true;
        _txtShellIni.ScrollBars = ScrollBars.Vertical;
        _txtShellIni.Dock = DockStyle.Fill;
        iniBlock.Controls.Add(_txtShellIni);
        // Brought in front of its label so the Fill-docked text box is laid out after the
        // Top-docked label and gets the space below it.
        _txtShellIni.BringToFront();

        // Z-order decides the docking order between the Top-docked grid and the Fill-docked ini
        // block in Panel2. The front one is docked last, so the ini block gets the space left.
        iniBlock.BringToFront();

        _txtShellExt.TextChanged += (_, _) => RaiseShellEdited();
        _txtShellExec.TextChanged += (_, _) => RaiseShellEdited();
        _txtShellEditor.TextChanged += (_, _) => RaiseShellEdited();
        // Switching the radio button raises CheckedChanged on both the button that clears and the
        // one that sets, so one user change sends ShellFieldsEdited twice.
        foreach (var rb in _grpShellOutputType.Controls.OfType<RadioButton>())
        {
            rb.CheckedChanged += (_, _) => RaiseShellEdited();
        }
        _txtShellEscape.TextChanged += (_, _) => RaiseShellEdited();
        _txtShellReplace.TextChanged += (_, _) => RaiseShellEdited();
        _txtShellIni.TextChanged += (_, _) => RaiseShellEdited();

        BindFieldHelp(_txtShellExt, "extension");
        BindFieldHelp(_txtShellExec, "exec");
        BindFieldHelp(_txtShellEditor, "editor");
        BindFieldHelp(_grpShellOutputType, "output_type");
        BindFieldHelp(_txtShellEscape, "escape");
        BindFieldHelp(_txtShellReplace, "replace");
        BindFieldHelp(_txtShellIni, "ini");

        return tab;
    }

    /// <summary>
    /// Builds the Command tab with the same list and button layout as Shells. The grid has rows of
    /// 30, 110, 110, fill and 110 pixels, so only the Cmd editor grows with the window.
    /// </summary>
    private TabPage BuildCommandsTab()
    {
        var tab = new TabPage("Command");
        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 170, FixedPanel = FixedPanel.Panel1 };
        tab.Controls.Add(split);

        _lstCommands.Dock = DockStyle.Fill;
        // Same guard as the shell list, using the shared _suppressSelectionEvents flag.
        _lstCommands.SelectedIndexChanged += (_, _) =>
        {
            if (!_suppressSelectionEvents)
            {
                CommandSelectionChanged?.Invoke(_lstCommands.SelectedItem as string);
            }
        };
        split.Panel1.Controls.Add(_lstCommands);

        // Button panel with Add, Remove, and Dirty indicator
        var panelButtons = new Panel { Dock = DockStyle.Bottom, Height = 36 };
        split.Panel1.Controls.Add(panelButtons);

        var btnAdd = new Button { Text = "➕", Width = 24, Height = 24 };
        btnAdd.Click += (_, _) => AddCommandRequested?.Invoke();
        panelButtons.Controls.Add(btnAdd);

        var btnRemove = new Button { Text = "🗑️", Width = 24, Height = 24 };
        btnRemove.Click += (_, _) => RemoveCommandRequested?.Invoke();
        panelButtons.Controls.Add(btnRemove);

        _lblCommandDirty.AutoSize = false;
        _lblCommandDirty.Width = 84;
        _lblCommandDirty.TextAlign = ContentAlignment.MiddleRight;
        panelButtons.Controls.Add(_lblCommandDirty);

        // Same centring arithmetic as LayoutShellButtons, applied to the command buttons and dirty
        // label.
        void LayoutCommandButtons()
        {
            var width = panelButtons.ClientSize.Width;
            var height = panelButtons.ClientSize.Height;
            var totalWidth = btnAdd.Width + 4 + btnRemove.Width;
            var left = (width - totalWidth) / 2;
            if (left < 0)
            {
                left = 0;
            }

            btnAdd.Left = left;
            btnAdd.Top = (height - btnAdd.Height) / 2;
            btnRemove.Left = btnAdd.Right + 4;
            btnRemove.Top = btnAdd.Top;

            _lblCommandDirty.Top = (height - _lblCommandDirty.Height) / 2;
            _lblCommandDirty.Left = width - _lblCommandDirty.Width - 6;
        }

        panelButtons.Layout += (_, _) => LayoutCommandButtons();

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 4, 0, 0),
            ColumnCount = 2,
            RowCount = 5
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110f));

        split.Panel2.Controls.Add(layout);

        AddLabeledSingleLine(layout, "Shell (ShellName or extension)", 0, _txtCmdShell);
        AddLabeledMultiLine(layout, "Ini", 1, _txtCmdIni);
        AddLabeledMultiLine(layout, "Pre", 2, _txtCmdPre);
        AddLabeledMultiLine(layout, "Cmd", 3, _txtCmdCmd);
        AddLabeledMultiLine(layout, "End", 4, _txtCmdEnd);

        _txtCmdShell.TextChanged += (_, _) => RaiseCommandEdited();
        _txtCmdIni.TextChanged += (_, _) => RaiseCommandEdited();
        _txtCmdPre.TextChanged += (_, _) => RaiseCommandEdited();
        _txtCmdCmd.TextChanged += (_, _) => RaiseCommandEdited();
        // F1 inside the cmd editor opens the "cmd" keyword; the same keyword is also bound through
        // BindFieldHelp below.
        _txtCmdCmd.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F1)
            {
                // Open CHM help at the "cmd" directive topic
                ShowChmKeywordHelp("cmd");
                e.Handled = true;
            }
        };
        _txtCmdEnd.TextChanged += (_, _) => RaiseCommandEdited();

        BindFieldHelp(_txtCmdShell, "shell");
        BindFieldHelp(_txtCmdIni, "ini");
        BindFieldHelp(_txtCmdPre, "pre");
        BindFieldHelp(_txtCmdCmd, "cmd");
        BindFieldHelp(_txtCmdEnd, "end");

        return tab;
    }

    /// <summary>
    /// Label in column 0 and a Fill-docked text box in column 1 of the given row, with the label
    /// text centred vertically.
    /// </summary>
    private void AddLabeledSingleLine(TableLayoutPanel layout, string label, int row, TextBox box)
    {
        var lbl = new Label
        {
            Text = label,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        layout.Controls.Add(lbl, 0, row);
        box.Dock = DockStyle.Fill;
        layout.Controls.Add(box, 1, row);
    }

    /// <summary>
    /// Puts the label at the top left of its row. Multiline and vertical scroll bars are set only
    /// when the control is a TextBox; other editors are just docked to fill their cell.
    /// </summary>
    private void AddLabeledMultiLine(TableLayoutPanel layout, string label, int row, Control box)
    {
        var lbl = new Label
        {
            Text = label,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft
        };
        layout.Controls.Add(lbl, 0, row);
        if (box is TextBox tb)
        {
            tb.Multiline = true;
            tb.ScrollBars = ScrollBars.Vertical;
        }
        box.Dock = DockStyle.Fill;
        layout.Controls.Add(box, 1, row);
    }


    private void RaiseShellEdited()
    {
        // Central gate for shell field events: every shell field handler goes through here, so one
        // flag mutes them all during ShellEditor writes.
        if (!_suppressShellFieldEvents)
        {
            ShellFieldsEdited?.Invoke();
        }
    }

    private void RaiseCommandEdited()
    {
        // Same gate for the command fields, controlled by _suppressCommandFieldEvents.
        if (!_suppressCommandFieldEvents)
        {
            CommandFieldsEdited?.Invoke();
        }
    }
}
