/*
 * Wraps a RichTextBox as an editor for command scripts. It recolours keywords, $ tokens, WDX
 * fields, quoted strings and ; comments after each change, inserts tokens chosen from a
 * right-click menu, and shows help for the token under the mouse or the caret. The _updating flag
 * links these parts: while it is set, text changes made by the code are not reported through
 * TextChanged, and caret help is skipped. Each repaint resets the whole text to the theme's plain
 * colours, then paints the pattern groups in a fixed order, so a later group wins where matches
 * overlap.
 */
namespace ManagerUiMvc.Views;

using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ManagerUiMvc.Services;

public sealed class CmdEditorControl : UserControl
{
    private readonly RichTextBox _editor = new();
    private readonly ToolTip _tooltip = new();
    /// <summary>
    /// Set around every rewrite or repaint done by the code, so the TextChanged and
    /// SelectionChanged events those steps raise are not taken as user input.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// The last theme applied. Highlighting reads its colours, and the HandleCreated handler
    /// applies it again.
    /// </summary>
    private ThemeColors _theme = ThemeColors.Light;
    /// <summary>
    /// The painted text keeps the font it is given, so these live as long as the control.
    /// </summary>
    private readonly Dictionary<FontStyle, Font> _styleFonts = new();

    /// <summary>
    /// Whole words only, in any case: "CMD" and "Echo" are coloured, but "cmdline" is not, because
    /// \b needs a word boundary after "cmd".
    /// </summary>
    private static readonly Regex[] TokenPatterns =
    [
        new Regex(@"\b(cmd|pre|end|shell|ini|editor|superwdx64|extension|exec|output_type|debug)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex(@"\b(echo|set|if|else|for|do|while|goto|call|exit)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled)
    ];

    /// <summary>
    /// Each pattern is a $ plus one fixed character and is case-sensitive, so "$p1" is bold only in
    /// its "$p" part, and "$$" is caught by the [K~$] class.
    /// </summary>
    private static readonly Regex[] VariablePatterns =
    [
        new Regex(@"\$[fpenxzviIcC]", RegexOptions.Compiled),
        new Regex(@"\$[DMYdtHT]", RegexOptions.Compiled),
        new Regex(@"\$\d", RegexOptions.Compiled),
        new Regex(@"\$_\d", RegexOptions.Compiled),
        new Regex(@"\$\*", RegexOptions.Compiled),
        new Regex(@"\$[K~$]", RegexOptions.Compiled),
        new Regex(@"\$#[SsmcaT]", RegexOptions.Compiled),
        new Regex(@"\$o", RegexOptions.Compiled)
    ];

    /// <summary>
    /// A %...% span needs at least one character between the signs, so "%%" stays uncoloured.
    /// $!...$! spans stop at the first $ or ! inside.
    /// </summary>
    private static readonly Regex[] WdxPatterns =
    [
        new Regex(@"%[^%]+%", RegexOptions.Compiled),
        new Regex(@"\$![^$!]+\$!", RegexOptions.Compiled)
    ];

    /// <summary>
    /// [^"]* and [^']* also match line breaks, so a quote pairs with the next quote of the same
    /// kind, even on a later line.
    /// </summary>
    private static readonly Regex[] StringPatterns =
    [
        new Regex(@"""[^""]*""", RegexOptions.Compiled),
        new Regex(@"'[^']*'", RegexOptions.Compiled)
    ];

    /// <summary>
    /// A ; starts a comment only at the start of a line or after whitespace. So "a ;b" is a comment
    /// from the space on, while "a;b" is not. The whitespace before the ; is part of the match and
    /// is painted too.
    /// </summary>
    private static readonly Regex[] CommentPatterns =
    [
        new Regex(@"(^|\s)(;).*$", RegexOptions.Multiline | RegexOptions.Compiled)
    ];

    /// <summary>
    /// Raised for typed edits and for AppendText, after they are recoloured. Setting EditorText or
    /// Text does not raise it, because _updating is set during that change.
    /// </summary>
    public event EventHandler? TextChanged;

    public CmdEditorControl()
    {
        _editor.Dock = DockStyle.Fill;
        _editor.Multiline = true;
        // Without it Tab moves the focus and never reaches Editor_KeyDown.
        _editor.AcceptsTab = true;
        _editor.ScrollBars = RichTextBoxScrollBars.Vertical;
        _editor.Font = new Font("Consolas", 10f);
        _editor.TextChanged += Editor_TextChanged;
        _editor.KeyDown += Editor_KeyDown;
        _editor.MouseMove += Editor_MouseMove;
        _editor.MouseUp += Editor_MouseUp;
        _editor.SelectionChanged += (_, _) => UpdateTokenHelp();
        // Mono resets the colours while it creates the box's handle, so they are painted again
        // once that is done.
        _editor.HandleCreated += (_, _) => _editor.BeginInvoke(new Action(() => ApplyTheme(_theme)));

        Controls.Add(_editor);

        // Hover tips appear after half a second and stay for up to ten seconds; 0.2 s is the wait
        // when moving from one tip to another.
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
            // Assigning equal text is skipped, which keeps the caret and avoids a full repaint. A
            // null value is stored as an empty string.
            if (_editor.Text == normalized) return;

            _updating = true;
            _editor.Text = normalized;
            ApplyHighlighting();
            _updating = false;
        }
    }

    /// <summary>
    /// Routes the inherited Text property to the editor, so code that uses Control.Text reads and
    /// writes the script itself.
    /// </summary>
    public override string Text
    {
        get => EditorText;
        set => EditorText = value ?? string.Empty;
    }

    /// <summary>
    /// Not guarded by _updating, so appended text is highlighted and reported through TextChanged
    /// the same way as typing.
    /// </summary>
    public void AppendText(string text) => _editor.AppendText(text);

    public void ApplyTheme(ThemeColors theme)
    {
        _theme = theme;
        _editor.BackColor = theme.EditorBackColor;
        _editor.ForeColor = theme.EditorForeColor;
        // Empty text has nothing to colour. Recolouring is no edit and moves no caret of the user.
        if (_editor.Text.Length > 0)
        {
            _updating = true;
            ApplyHighlighting();
            _updating = false;
        }
    }

    private void Editor_TextChanged(object? sender, EventArgs e)
    {
        if (_updating) return;

        // Guarding the repaint also stops UpdateTokenHelp from reacting to the selections it makes
        // while painting.
        _updating = true;
        ApplyHighlighting();
        _updating = false;

        TextChanged?.Invoke(this, e);
    }

    private void Editor_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Tab)
        {
            // Marking the key handled stops the box's own tab handling. Four spaces replace any
            // selection, so a selected block is overwritten, not indented.
            e.Handled = true;
            _editor.SelectedText = "    ";
        }
    }

    private void Editor_MouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            // Moves the caret to the clicked character before the menu opens, because
            // InsertAtCursor inserts at SelectionStart; the token lands where the user
            // right-clicked.
            var charIndex = _editor.GetCharIndexFromPosition(e.Location);
            _editor.Select(charIndex, 0);
            ShowContextMenu(e.Location);
        }
    }

    private void ShowContextMenu(Point location)
    {
        // A new menu is built on each right-click, so the items always insert into this editor at
        // the current caret.
        var menu = new ContextMenuStrip();
        // Disposed once the click that closed it has been handled, so its handles do not pile up.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));

        var fileMenu = new ToolStripMenuItem("File tokens");
        AddTokenItem(fileMenu, "$f", "Full file path");
        AddTokenItem(fileMenu, "$p", "Directory path");
        AddTokenItem(fileMenu, "$p!", "Path without drive letter");
        AddTokenItem(fileMenu, "$n", "File name without extension");
        AddTokenItem(fileMenu, "$e", "File extension without dot");
        AddTokenItem(fileMenu, "$x", "$f without extension");
        AddTokenItem(fileMenu, "$z", "$n without extension");
        AddTokenItem(fileMenu, "$v", "Drive/Volume letter");
        AddTokenItem(fileMenu, "$L", "Input file list path");
        AddTokenItem(fileMenu, "$-", "Output file name");
        AddTokenItem(fileMenu, "$K", "Clipboard content");
        menu.Items.Add(fileMenu);

        var pathVariants = new ToolStripMenuItem("Path variants");
        AddTokenItem(pathVariants, "$p1", "1st parent folder (f1\\)");
        AddTokenItem(pathVariants, "$p2", "2nd parent folder (f2\\f1\\)");
        AddTokenItem(pathVariants, "$p3", "3rd parent folder");
        AddTokenItem(pathVariants, "$p+1", "1st forward path (Z:\\f9)");
        AddTokenItem(pathVariants, "$p+2", "2nd forward path (Z:\\f9\\f8)");
        AddTokenItem(pathVariants, "$p-1", "1st backward path");
        AddTokenItem(pathVariants, "$p*1", "1st relative path");
        AddTokenItem(pathVariants, "$p#1", "1st folder name only");
        menu.Items.Add(pathVariants);

        var fileCounter = new ToolStripMenuItem("Counter tokens");
        AddTokenItem(fileCounter, "$i", "File counter 1..99999999");
        AddTokenItem(fileCounter, "$c", "Counter 0001..9999");
        AddTokenItem(fileCounter, "$C", "Counter 000000001..999999999");
        AddTokenItem(fileCounter, "$i-", "Counter without ini config");
        AddTokenItem(fileCounter, "$c-", "Zero-padded without ini config");
        AddTokenItem(fileCounter, "$C-", "Wide zero-padded without ini config");
        AddTokenItem(fileCounter, "$/", "Per-folder counter 1, 2, 3...");
        AddTokenItem(fileCounter, "$//", "Per-folder counter 001..999");
        AddTokenItem(fileCounter, "$///", "Per-folder counter 000001..999999");
        menu.Items.Add(fileCounter);

        var dateTime = new ToolStripMenuItem("Date/Time tokens");
        AddTokenItem(dateTime, "$D", "Day number dd");
        AddTokenItem(dateTime, "$M", "Month number mm");
        AddTokenItem(dateTime, "$Y", "Year yyyy");
        AddTokenItem(dateTime, "$w", "Week day");
        AddTokenItem(dateTime, "$W", "Week number");
        AddTokenItem(dateTime, "$d", "Date yyyymmdd");
        AddTokenItem(dateTime, "$t", "Time hhmmss");
        AddTokenItem(dateTime, "$H", "Time hhmm");
        AddTokenItem(dateTime, "$T", "Long date and time");
        menu.Items.Add(dateTime);

        var metadata = new ToolStripMenuItem("Metadata tokens");
        AddTokenItem(metadata, "$#T", "File type");
        AddTokenItem(metadata, "$#A", "File attributes RWX");
        AddTokenItem(metadata, "$#S", "File size in bytes");
        AddTokenItem(metadata, "$#S[b]", "File size in bytes");
        AddTokenItem(metadata, "$#S[K]", "File size in KB");
        AddTokenItem(metadata, "$#S[M]", "File size in MB");
        AddTokenItem(metadata, "$#S[G]", "File size in GB");
        AddTokenItem(metadata, "$#c", "Creation date-time");
        AddTokenItem(metadata, "$#m", "Modified date-time");
        AddTokenItem(metadata, "$#a", "Access date-time");
        menu.Items.Add(metadata);

        var redirection = new ToolStripMenuItem("Redirection");
        AddTokenItem(redirection, "$I", "Redirection (<)");
        AddTokenItem(redirection, "$O", "Redirection (>)");
        AddTokenItem(redirection, "$A", "Redirection (>>)");
        AddTokenItem(redirection, "$P", "Redirection (|)");
        menu.Items.Add(redirection);

        var structure = new ToolStripMenuItem("Structure");
        AddTokenItem(structure, "$(", "Separator init → repeated");
        AddTokenItem(structure, ")$", "Separator repeated → final");
        AddTokenItem(structure, "$;", "Line separator");
        AddTokenItem(structure, "$$", "Literal dollar sign");
        menu.Items.Add(structure);

        var wdx = new ToolStripMenuItem("WDX");
        // Entries such as "$!...$!" and, below, "$1..$9" are inserted exactly as written, dots
        // included.
        AddTokenItem(wdx, "$!...$!", "WDX field expression");
        AddTokenItem(wdx, "$!nnn$!", "WDX column #nnn");
        menu.Items.Add(wdx);

        var args = new ToolStripMenuItem("Arguments");
        AddTokenItem(args, "$1..$9", "Command-line args 1-9");
        AddTokenItem(args, "$*", "All arguments");
        AddTokenItem(args, "$_1..$_9", "Internal params from ini=1..9");
        menu.Items.Add(args);

        menu.Show(_editor, location);
    }

    private void AddTokenItem(ToolStripMenuItem parent, string token, string description)
    {
        // The label shows the token and its description, but the click handler captures only the
        // token, so only the token is inserted.
        var item = new ToolStripMenuItem(token + "  — " + description);
        item.Click += (_, _) => InsertAtCursor(token);
        parent.DropDownItems.Add(item);
    }

    private void InsertAtCursor(string text)
    {
        // SelectedText replaces any selection. The start is read first so the caret can go right
        // after the insert: inserting "$f" at 10 leaves it at 12. Focus then returns from the menu
        // to the editor.
        var start = _editor.SelectionStart;
        _editor.SelectedText = text;
        _editor.Select(start + text.Length, 0);
        _editor.Focus();
    }

    private void Editor_MouseMove(object? sender, MouseEventArgs e)
    {
        var charIndex = _editor.GetCharIndexFromPosition(e.Location);
        // Anything not in TokenHelp clears the tip.
        _tooltip.SetToolTip(_editor, HelpFor(GetTokenAt(charIndex)) ?? string.Empty);
    }

    /// <summary>
    /// Shows the hover help beside the caret while it stands on a known token. At the end of the
    /// text the last character is looked at, so help follows a token just typed.
    /// </summary>
    private void UpdateTokenHelp()
    {
        // Highlighting moves the selection while it paints; only the user's caret counts.
        if (_updating) return;

        // Example: with the text "$f" and the caret at 2, Min(2, 1) = 1 and GetTokenAt(1) returns
        // "$f". For empty text the index is -1, GetTokenAt returns null, and the tip is hidden.
        var help = HelpFor(GetTokenAt(Math.Min(_editor.SelectionStart, _editor.TextLength - 1)));
        if (help is null)
        {
            _tooltip.Hide(_editor);
            return;
        }

        // The tip is placed one line height below the caret's top edge, so it does not cover the
        // line being typed.
        var caret = _editor.GetPositionFromCharIndex(_editor.SelectionStart);
        _tooltip.Show(help, _editor, caret.X, caret.Y + _editor.Font.Height);
    }

    /// <summary>
    /// The tip for a token, or null when it has no help. A $ token keeps its case, since $c and $C
    /// differ; a word is looked up in lower case, so "CMD" shows the help for "cmd".
    /// </summary>
    internal static string? HelpFor(string? token) =>
        token != null && TokenHelp.TryGetValue(token.StartsWith("$") ? token : token.ToLowerInvariant(), out var help)
            ? token + ": " + help
            : null;

    /// <summary>
    /// Grows left and right from index over IsTokenChar characters. In "echo $f;", index 5 gives
    /// start 5, where the space stops it, and end 7, where the ; stops it, so "$f" is returned.
    /// Index 4, the space, still returns "echo", since the left scan gathers the word before it.
    /// </summary>
    private string? GetTokenAt(int index)
    {
        var text = _editor.Text;
        if (string.IsNullOrEmpty(text) || index < 0 || index >= text.Length)
            return null;

        var start = index;
        while (start > 0 && IsTokenChar(text[start - 1]))
            start--;

        var end = index;
        while (end < text.Length && IsTokenChar(text[end]))
            end++;

        // Only true when the character at index and the one before it are both separators, for
        // example between two spaces.
        if (start >= end) return null;

        return text.Substring(start, end - start);
    }

    /// <summary>
    /// char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
    /// </summary>
    private static bool IsTokenChar(char c) =>
        char.IsLetterOrDigit(c) || c == '$' || c == '#' || c == '_' ||
        c == '%' || c == '@' || c == '!' || c == '~' || c == '*' || c == '&';

    private void ApplyHighlighting()
    {
        var originalText = _editor.Text;
        var originalSelectionStart = _editor.SelectionStart;
        var originalSelectionLength = _editor.SelectionLength;

        _editor.SuspendLayout();
        // The whole text is reset to the plain colours and font, so old colours do not stay on
        // text that no longer matches, for example "echo" edited to "ech".
        _editor.SelectAll();
        _editor.SelectionColor = _editor.ForeColor;
        _editor.SelectionBackColor = _editor.BackColor;
        _editor.SelectionFont = _editor.Font;

        // Order matters because each group repaints over the ones before it. A "$f" inside quotes
        // ends up in string colour and regular weight. A quoted " ;x" on a line is repainted as a
        // comment from the space on.
        HighlightMatches(TokenPatterns, originalText, _theme.HighlightToken, FontStyle.Regular);
        HighlightMatches(VariablePatterns, originalText, _theme.HighlightVariable, FontStyle.Bold);
        HighlightMatches(WdxPatterns, originalText, _theme.HighlightWdx, FontStyle.Regular);
        HighlightMatches(StringPatterns, originalText, _theme.HighlightString, FontStyle.Regular);
        HighlightMatches(CommentPatterns, originalText, _theme.HighlightComment, FontStyle.Italic);

        _editor.Select(originalSelectionStart, originalSelectionLength);
        _editor.ResumeLayout();
    }

    private void HighlightMatches(Regex[] patterns, string text, Color color, FontStyle style)
    {
        // One font a style serves every repaint; a new one a match would pile up while typing.
        if (!_styleFonts.TryGetValue(style, out var font))
        {
            font = _styleFonts[style] = new Font(_editor.Font, style);
        }

        foreach (var regex in patterns)
        {
            foreach (Match match in regex.Matches(text))
            {
                // Every repaint selects and recolours each match of the whole text, so the work
                // grows with the number of matches.
                _editor.Select(match.Index, match.Length);
                _editor.SelectionColor = color;
                _editor.SelectionFont = font;
            }
        }
    }

    /// <summary>
    /// Hover help keyed by the exact text GetTokenAt returns. Keys compare by case, so pairs such
    /// as $d and $D keep their own help.
    /// </summary>
    private static readonly Dictionary<string, string> TokenHelp =
        new(StringComparer.Ordinal)
    {
        ["$f"]   = "Full path of the current input item.",
        ["$p"]   = "Directory path of the current input item.",
        ["$n"]   = "File name without extension.",
        ["$e"]   = "File extension including the dot.",
        ["$x"]   = "File extension without the dot.",
        ["$z"]   = "Short (8.3) file name.",
        ["$v"]   = "Drive letter of the input item.",
        ["$i"]   = "Input list line number (1-based).",
        ["$c"]   = "Current item counter.",
        ["$C"]   = "Current item counter with fixed width.",
        ["$/"]   = "Counter within the current parent folder (no padding).",
        ["$//"]  = "Counter within the current parent folder, zero-padded to 3 digits.",
        ["$///"] = "Counter within the current parent folder, zero-padded to 6 digits.",
        ["$D"]   = "Day of month (01-31).",
        ["$M"]   = "Month (01-12).",
        ["$Y"]   = "Year (4 digits).",
        ["$d"]   = "Day of week.",
        ["$t"]   = "Time.",
        ["$H"]   = "Hour.",
        ["$T"]   = "Total number of items.",
        ["$1"]   = "First prompt/parameter value.",
        ["$2"]   = "Second prompt/parameter value.",
        ["$3"]   = "Third prompt/parameter value.",
        ["$4"]   = "Fourth prompt/parameter value.",
        ["$5"]   = "Fifth prompt/parameter value.",
        ["$6"]   = "Sixth prompt/parameter value.",
        ["$7"]   = "Seventh prompt/parameter value.",
        ["$8"]   = "Eighth prompt/parameter value.",
        ["$9"]   = "Ninth prompt/parameter value.",
        ["$_1"]  = "First user-defined counter.",
        ["$*"]   = "All remaining parameters.",
        ["$K"]   = "Clipboard content.",
        ["$~"]   = "Matched shell name.",
        ["$$"]   = "Literal dollar sign.",
        ["$#S"]  = "Size formatting (use with ini=S directives).",
        ["$#m"]  = "Date/time formatting for modified time.",
        ["$#c"]  = "Date/time formatting for created time.",
        ["$#a"]  = "Date/time formatting for accessed time.",
        ["$#T"]  = "Date/time formatting for total time.",
        ["$o"]   = "Generated script path in shell exec=.",
        ["cmd"]  = "Main per-item command line.",
        ["pre"]  = "Commands executed once before the loop.",
        ["end"]  = "Commands executed once after the loop.",
        ["shell"]= "Shell profile selector.",
        ["ini"]  = "Runtime INI directive.",
        ["editor"]= "Editor command (use $f for file path).",
        ["superwdx64"]= "Path to SuperWDX64 plugin.",
        ["extension"]= "Generated script suffix.",
        ["exec"] = "Shell launch command (use $o for script path).",
        ["output_type"]= "Output encoding: ansi, utf8, utf16.",
        ["debug"]= "Debug level: 0 = off, 1 = basic, 2 = verbose."
    };
}
