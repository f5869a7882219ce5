namespace ManagerUiMvc.CmdEditing;

using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ManagerUiMvc.Services;

/// <summary>
/// Rich text editor for a command's ini= directives, one per line. It re-highlights on every edit
/// and shows hover help for the directive under the mouse.
/// </summary>
public sealed class IniEditorControl : UserControl
{
    private readonly RichTextBox _editor = new();
    private readonly ToolTip _tooltip = new();
    /// <summary>
    /// Set while the control writes or recolors text itself, so Editor_TextChanged neither
    /// re-highlights recursively nor raises TextChanged for those changes.
    /// </summary>
    private bool _updating;
    private ThemeColors _theme = ThemeColors.Light;

    /// <summary>
    /// Painted in this order, so a later rule wins where two overlap: a number inside a time
    /// format takes the format colour, and anything after ';' at line start is a comment.
    /// </summary>
    private static readonly (Regex Pattern, Func<ThemeColors, Color> Color)[] HighlightRules =
    [
        (new Regex(@"\b\d+\b", RegexOptions.Compiled), t => t.HighlightNumeric),
        (new Regex(@"(?<=^[ \t]*#[ \t]+)\S.*$", RegexOptions.Multiline | RegexOptions.Compiled), t => t.HighlightFormat),
        (new Regex(@"^[ \t]*(#|S|d|\d+)(?=\s|$)", RegexOptions.Multiline | RegexOptions.Compiled), t => t.HighlightDirective),
        (new Regex(@"^[ \t]*;.*$", RegexOptions.Multiline | RegexOptions.Compiled), t => t.HighlightComment)
    ];

    /// <summary>
    /// Raised after user edits; assigning EditorText never raises it.
    /// </summary>
    public new event EventHandler? TextChanged;

    public IniEditorControl()
    {
        _editor.Dock = DockStyle.Fill;
        _editor.Multiline = true;
        _editor.ScrollBars = RichTextBoxScrollBars.Vertical;
        _editor.Font = new Font("Consolas", 10f);
        _editor.TextChanged += Editor_TextChanged;
        _editor.MouseMove += Editor_MouseMove;
        // Mono resets the colours while it creates the box's handle, so they are painted again
        // once that is done.
        _editor.HandleCreated += (_, _) => _editor.BeginInvoke(new Action(() => ApplyTheme(_theme)));

        Controls.Add(_editor);

        _tooltip.AutoPopDelay = 10000;
        _tooltip.InitialDelay = 500;
        _tooltip.ReshowDelay = 200;
    }

    public string EditorText
    {
        get => _editor.Text;
        set
        {
            var normalized = value ?? string.Empty;
            if (_editor.Text == normalized) return;

            _updating = true;
            _editor.Text = normalized;
            ApplyHighlighting();
            _updating = false;
        }
    }

    public void ApplyTheme(ThemeColors theme)
    {
        _theme = theme;
        _editor.BackColor = theme.EditorBackColor;
        _editor.ForeColor = theme.EditorForeColor;
        if (_editor.Text.Length > 0)
        {
            _updating = true;
            ApplyHighlighting();
            _updating = false;
        }
    }

    /// <summary>
    /// The one-line meaning of a directive line, as the Help tab's Defaults page lists it, or null
    /// for a comment, a blank line or an unknown directive. A digit followed by text is a prompt
    /// preset (ini=1..9 ...); any other leading number is a counter (ini=&lt;start&gt; [step]).
    /// </summary>
    internal static string? DirectiveHelp(string line)
    {
        var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;

        var argument = parts.Length > 1 ? parts[1] : string.Empty;
        return parts[0] switch
        {
            "#" => "time format for $#m / $#c / $#a / $#T",
            "S" when argument == "S" => "use SI base 10^3 for size tokens",
            "S" when argument == "," => "use comma as decimal separator for size tokens",
            "S" => "number formatting precision for $#S family",
            "d" => "debug output for this section",
            [>= '1' and <= '9'] when argument.Length > 0 && !int.TryParse(argument, out _) => "prompt input / file chooser presets",
            var key when int.TryParse(key, out _) => "counter start and step",
            _ => null
        };
    }

    private void Editor_TextChanged(object? sender, EventArgs e)
    {
        if (_updating) return;

        _updating = true;
        ApplyHighlighting();
        _updating = false;

        TextChanged?.Invoke(this, e);
    }

    private void Editor_MouseMove(object? sender, MouseEventArgs e)
    {
        // Each line holds one directive, so the whole line under the mouse is looked up.
        var lineIndex = _editor.GetLineFromCharIndex(_editor.GetCharIndexFromPosition(e.Location));
        var lines = _editor.Lines;
        var line = lineIndex >= 0 && lineIndex < lines.Length ? lines[lineIndex].Trim() : string.Empty;
        var help = DirectiveHelp(line);
        _tooltip.SetToolTip(_editor, help is null ? string.Empty : line + ": " + help);
    }

    private void ApplyHighlighting()
    {
        var text = _editor.Text;
        var selectionStart = _editor.SelectionStart;
        var selectionLength = _editor.SelectionLength;

        _editor.SelectAll();
        _editor.SelectionColor = _editor.ForeColor;
        _editor.SelectionBackColor = _editor.BackColor;
        foreach (var (pattern, color) in HighlightRules)
        {
            foreach (Match match in pattern.Matches(text))
            {
                _editor.Select(match.Index, match.Length);
                _editor.SelectionColor = color(_theme);
            }
        }

        // Painting moves the selection; this restores the user's caret and selection.
        _editor.Select(selectionStart, selectionLength);
    }
}
