using System.Reflection;
using ManagerUiMvc.CmdEditing;
using ManagerUiMvc.Services;
using ManagerUiMvc.Views;

namespace ManagerUiMvc.Tests;

public sealed class EditorControlTests
{
    private static int ColourAt(Control editor, int index)
    {
        var box = (RichTextBox)editor.Controls[0];
        box.Select(index, 1);
        return box.SelectionColor.ToArgb();
    }

    /// <summary>
    /// Shows the editor in a form, since its colours must outlast the creation of its window.
    /// </summary>
    private static void Show(Form form, Control editor)
    {
        form.Controls.Add(editor);
        form.Show();
        for (var i = 0; i < 10; i++) Application.DoEvents();
    }

    [Fact]
    public void IniEditorColoursCommentsDirectivesNumbersAndFormats()
    {
        using var form = new Form();
        var editor = new IniEditorControl { EditorText = "; note 1\nS 3\n# yyyy 2" };
        Show(form, editor);

        Assert.Equal(ThemeColors.Light.HighlightComment.ToArgb(), ColourAt(editor, 7));
        Assert.Equal(ThemeColors.Light.HighlightDirective.ToArgb(), ColourAt(editor, 9));
        Assert.Equal(ThemeColors.Light.HighlightNumeric.ToArgb(), ColourAt(editor, 11));
        Assert.Equal(ThemeColors.Light.HighlightDirective.ToArgb(), ColourAt(editor, 13));
        Assert.Equal(ThemeColors.Light.HighlightFormat.ToArgb(), ColourAt(editor, 20));
    }

    [Fact]
    public void CmdEditorColoursKeywordsVariablesAndComments()
    {
        using var form = new Form();
        var editor = new CmdEditorControl { EditorText = "echo \"$f\" $f ; ECHO" };
        Show(form, editor);

        Assert.Equal(ThemeColors.Light.HighlightToken.ToArgb(), ColourAt(editor, 0));
        Assert.Equal(ThemeColors.Light.HighlightString.ToArgb(), ColourAt(editor, 6));
        Assert.Equal(ThemeColors.Light.HighlightVariable.ToArgb(), ColourAt(editor, 10));
        Assert.Equal(ThemeColors.Light.HighlightComment.ToArgb(), ColourAt(editor, 15));
    }

    [Fact]
    public void TabInsertsFourSpacesInTheCmdEditor()
    {
        using var form = new Form();
        var editor = new CmdEditorControl();
        Show(form, editor);
        var box = editor.Controls[0];
        box.Focus();

        // As the message loop does: a key the focus navigation takes is not dispatched to the box.
        var keyDown = Message.Create(box.Handle, 0x100, (IntPtr)Keys.Tab, IntPtr.Zero);
        Assert.False(box.PreProcessMessage(ref keyDown));
        typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(box, [keyDown]);

        Assert.Equal("    ", editor.EditorText);
    }

    [Fact]
    public void CmdHelpIgnoresTheCaseOfWordsOnly()
    {
        Assert.Equal("CMD: Main per-item command line.", CmdEditorControl.HelpFor("CMD"));
        Assert.Equal("$c: Current item counter.", CmdEditorControl.HelpFor("$c"));
        Assert.Equal("$C: Current item counter with fixed width.", CmdEditorControl.HelpFor("$C"));
        Assert.Null(CmdEditorControl.HelpFor("echo"));
        Assert.Null(CmdEditorControl.HelpFor(null));
    }

    [Theory]
    [InlineData("# yyyy-MM-dd", "time format for $#m / $#c / $#a / $#T")]
    [InlineData("S 3", "number formatting precision for $#S family")]
    [InlineData("S S", "use SI base 10^3 for size tokens")]
    [InlineData("S ,", "use comma as decimal separator for size tokens")]
    [InlineData("d", "debug output for this section")]
    [InlineData("1 Choose a file", "prompt input / file chooser presets")]
    [InlineData("100 5", "counter start and step")]
    [InlineData("; S 3", null)]
    [InlineData("x 1", null)]
    public void IniHelpNamesEachDirective(string line, string? help)
    {
        Assert.Equal(help, IniEditorControl.DirectiveHelp(line));
    }

    [Fact]
    public void OnlyEditsInTheEditorRaiseTextChanged()
    {
        using var editor = new IniEditorControl();
        var raised = 0;
        editor.TextChanged += (_, _) => raised++;

        editor.EditorText = "S 3";
        editor.ApplyTheme(ThemeColors.Dark);
        Assert.Equal(0, raised);

        ((RichTextBox)editor.Controls[0]).AppendText("\nd");
        Assert.Equal(1, raised);
        Assert.Equal("S 3\nd", editor.EditorText);
    }
}
