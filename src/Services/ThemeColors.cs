using System.Drawing;
using System.Windows.Forms;

namespace ManagerUiMvc.Services;

/// <summary>
/// Theme color definitions for the UTC Builder.
/// Provides both Light and Dark theme color palettes with TextMate-style
/// syntax highlighting colors for ucscript source files.
/// </summary>
public sealed record ThemeColors
{
    /// <summary>
    /// Gets the current active theme mode.
    /// </summary>
    public ThemeMode Mode { get; init; }

    // ===== General UI Colors =====

    /// <summary>
    /// Gets the primary background color.
    /// </summary>
    public Color BackColor { get; init; }

    /// <summary>
    /// Gets the primary foreground (text) color.
    /// </summary>
    public Color ForeColor { get; init; }

    /// <summary>
    /// Gets the window background color.
    /// </summary>
    public Color WindowBackColor { get; init; }

    /// <summary>
    /// Gets the window foreground (text) color.
    /// </summary>
    public Color WindowForeColor { get; init; }

    /// <summary>
    /// Gets the control (button, panel) background color.
    /// </summary>
    public Color ControlBackColor { get; init; }

    /// <summary>
    /// Gets the control (button, panel) foreground (text) color.
    /// </summary>
    public Color ControlForeColor { get; init; }

    // ===== Text Input Colors =====

    /// <summary>
    /// Gets the text input background color.
    /// </summary>
    public Color TextBackColor { get; init; }

    /// <summary>
    /// Gets the text input foreground (text) color.
    /// </summary>
    public Color TextForeColor { get; init; }

    // ===== List Colors =====

    /// <summary>
    /// Gets the list background color.
    /// </summary>
    public Color ListBackColor { get; init; }

    /// <summary>
    /// Gets the list foreground (text) color.
    /// </summary>
    public Color ListForeColor { get; init; }

    // ===== Button Colors =====

    /// <summary>
    /// Gets the button background color.
    /// </summary>
    public Color ButtonBackColor { get; init; }

    /// <summary>
    /// Gets the button foreground (text) color.
    /// </summary>
    public Color ButtonForeColor { get; init; }

    // ===== GroupBox Colors =====

    /// <summary>
    /// Gets the GroupBox background color.
    /// </summary>
    public Color GroupBoxBackColor { get; init; }

    /// <summary>
    /// Gets the GroupBox foreground (text) color.
    /// </summary>
    public Color GroupBoxForeColor { get; init; }

    // ===== TabControl Colors =====

    /// <summary>
    /// Gets the TabPage background color.
    /// </summary>
    public Color TabBackColor { get; init; }

    /// <summary>
    /// Gets the TabPage foreground (text) color.
    /// </summary>
    public Color TabForeColor { get; init; }

    /// <summary>
    /// Gets the TabControl background color.
    /// </summary>
    public Color TabHeaderBackColor { get; init; }

    /// <summary>
    /// Gets the TabControl foreground (text) color.
    /// </summary>
    public Color TabHeaderForeColor { get; init; }

    /// <summary>
    /// Gets the selected tab background color.
    /// </summary>
    public Color TabSelectedBackColor { get; init; }

    // ===== StatusStrip Colors =====

    /// <summary>
    /// Gets the StatusStrip background color.
    /// </summary>
    public Color StatusBackColor { get; init; }

    /// <summary>
    /// Gets the StatusStrip foreground (text) color.
    /// </summary>
    public Color StatusForeColor { get; init; }

    // ===== Editor Colors =====

    /// <summary>
    /// Gets the editor/document background color.
    /// </summary>
    public Color EditorBackColor { get; init; }

    /// <summary>
    /// Gets the editor/document foreground (text) color.
    /// </summary>
    public Color EditorForeColor { get; init; }

    // ===== Border Colors =====

    /// <summary>
    /// Gets the border color.
    /// </summary>
    public Color BorderColor { get; init; }

    // ===== Splitter Colors =====

    /// <summary>
    /// Gets the splitter background color.
    /// </summary>
    public Color SplitterBackColor { get; init; }

    // ===== ToolStrip Colors =====

    /// <summary>
    /// Gets the ToolStrip background color.
    /// </summary>
    public Color ToolStripBackColor { get; init; }

    /// <summary>
    /// Gets the ToolStrip foreground (text) color.
    /// </summary>
    public Color ToolStripForeColor { get; init; }

    // ===== Syntax Highlighting Colors (TextMate-style) =====

    /// <summary>
    /// Gets the token color (identifiers like pets, pcs, partypcs, etc.).
    /// </summary>
    public Color HighlightToken { get; init; }

    /// <summary>
    /// Gets the variable color ($-prefixed identifiers).
    /// </summary>
    public Color HighlightVariable { get; init; }

    /// <summary>
    /// Gets the WDX keyword color (the hash-symbol char used before 'wdx').
    /// </summary>
    public Color HighlightWdx { get; init; }

    /// <summary>
    /// Gets the string color (quoted text).
    /// </summary>
    public Color HighlightString { get; init; }

    /// <summary>
    /// Gets the comment color (// to end of line).
    /// </summary>
    public Color HighlightComment { get; init; }

    /// <summary>
    /// Gets the directive color (lines starting with ! character).
    /// </summary>
    public Color HighlightDirective { get; init; }

    /// <summary>
    /// Gets the format string color (%d, %s, etc.).
    /// </summary>
    public Color HighlightFormat { get; init; }

    /// <summary>
    /// Gets the numeric color (standalone numbers).
    /// </summary>
    public Color HighlightNumeric { get; init; }

    /// <summary>
    /// Gets the prompt color (? query characters).
    /// </summary>
    public Color HighlightPrompt { get; init; }

    /// <summary>
    /// Gets the bracket color ({} braces).
    /// </summary>
    public Color HighlightBracket { get; init; }

    /// <summary>
    /// Gets the invalid character color (control/non-ASCII in comments).
    /// </summary>
    public Color HighlightInvalid { get; init; }

    /// <summary>
    /// Light theme color definitions.
    /// </summary>
    public static ThemeColors Light { get; } = new()
    {
        Mode = ThemeMode.Light,
        // General UI Colors - system defaults for light theme
        BackColor = SystemColors.Control,
        ForeColor = SystemColors.ControlText,
        WindowBackColor = SystemColors.Window,
        WindowForeColor = SystemColors.WindowText,
        ControlBackColor = SystemColors.Control,
        ControlForeColor = SystemColors.ControlText,
        // Text Input Colors
        TextBackColor = SystemColors.Window,
        TextForeColor = SystemColors.WindowText,
        // List Colors
        ListBackColor = SystemColors.Window,
        ListForeColor = SystemColors.WindowText,
        // Button Colors
        ButtonBackColor = SystemColors.Control,
        ButtonForeColor = SystemColors.ControlText,
        // GroupBox Colors
        GroupBoxBackColor = SystemColors.Control,
        GroupBoxForeColor = SystemColors.ControlText,
        // TabControl Colors
        TabBackColor = SystemColors.Control,
        TabForeColor = SystemColors.ControlText,
        TabHeaderBackColor = SystemColors.ControlLight,
        TabHeaderForeColor = SystemColors.ControlText,
        TabSelectedBackColor = SystemColors.Control,
        // StatusStrip Colors
        StatusBackColor = SystemColors.Control,
        StatusForeColor = SystemColors.ControlText,
        // Editor Colors
        EditorBackColor = Color.White,
        EditorForeColor = Color.Black,
        // Border Colors
        BorderColor = SystemColors.ControlDark,
        // Splitter Colors
        SplitterBackColor = SystemColors.Control,
        // ToolStrip Colors
        ToolStripBackColor = SystemColors.Control,
        ToolStripForeColor = SystemColors.ControlText,
        // Syntax Highlighting Colors
        HighlightToken = Color.DarkCyan,
        HighlightVariable = Color.DarkBlue,
        HighlightWdx = Color.DarkMagenta,
        HighlightString = Color.DarkRed,
        HighlightComment = Color.Gray,
        HighlightDirective = Color.DarkGreen,
        HighlightFormat = Color.DarkRed,
        HighlightNumeric = Color.DarkOrange,
        HighlightPrompt = Color.DarkBlue,
        HighlightBracket = Color.DarkMagenta,
        HighlightInvalid = Color.Gray
    };

    /// <summary>
    /// Dark theme color definitions (dark gray background with light text).
    /// </summary>
    public static ThemeColors Dark { get; } = new()
    {
        Mode = ThemeMode.Dark,
        // General UI Colors - dark gray backgrounds
        BackColor = Color.FromArgb(30, 30, 30),
        ForeColor = Color.FromArgb(220, 220, 220),
        WindowBackColor = Color.FromArgb(45, 45, 48),
        WindowForeColor = Color.FromArgb(220, 220, 220),
        ControlBackColor = Color.FromArgb(37, 37, 38),
        ControlForeColor = Color.FromArgb(220, 220, 220),
        // Text Input Colors
        TextBackColor = Color.FromArgb(30, 30, 30),
        TextForeColor = Color.FromArgb(220, 220, 220),
        // List Colors
        ListBackColor = Color.FromArgb(45, 45, 48),
        ListForeColor = Color.FromArgb(220, 220, 220),
        // Button Colors
        ButtonBackColor = Color.FromArgb(62, 62, 66),
        ButtonForeColor = Color.FromArgb(220, 220, 220),
        // GroupBox Colors
        GroupBoxBackColor = Color.FromArgb(37, 37, 38),
        GroupBoxForeColor = Color.FromArgb(200, 200, 200),
        // TabControl Colors
        TabBackColor = Color.FromArgb(45, 45, 48),
        TabForeColor = Color.FromArgb(220, 220, 220),
        TabHeaderBackColor = Color.FromArgb(45, 45, 48),
        TabHeaderForeColor = Color.FromArgb(180, 180, 180),
        TabSelectedBackColor = Color.FromArgb(30, 30, 30),
        // StatusStrip Colors
        StatusBackColor = Color.FromArgb(37, 37, 38),
        StatusForeColor = Color.FromArgb(180, 180, 180),
        // Editor Colors - very dark background for document reading
        EditorBackColor = Color.FromArgb(30, 30, 30),
        EditorForeColor = Color.FromArgb(220, 220, 220),
        // Border Colors
        BorderColor = Color.FromArgb(62, 62, 66),
        // Splitter Colors
        SplitterBackColor = Color.FromArgb(62, 62, 66),
        // ToolStrip Colors
        ToolStripBackColor = Color.FromArgb(45, 45, 48),
        ToolStripForeColor = Color.FromArgb(220, 220, 220),
        // Syntax Highlighting Colors (dark theme - brighter variants)
        HighlightToken = Color.FromArgb(78, 201, 176),      // cyan
        HighlightVariable = Color.FromArgb(86, 156, 214),   // blue
        HighlightWdx = Color.FromArgb(197, 134, 192),       // magenta
        HighlightString = Color.FromArgb(214, 157, 133),    // red-orange
        HighlightComment = Color.FromArgb(108, 108, 108),   // gray
        HighlightDirective = Color.FromArgb(106, 153, 85), // green
        HighlightFormat = Color.FromArgb(214, 157, 133),    // red-orange
        HighlightNumeric = Color.FromArgb(181, 206, 168),   // light green
        HighlightPrompt = Color.FromArgb(86, 156, 214),     // blue
        HighlightBracket = Color.FromArgb(197, 134, 192),   // magenta
        HighlightInvalid = Color.FromArgb(108, 108, 108)    // gray
    };
}
