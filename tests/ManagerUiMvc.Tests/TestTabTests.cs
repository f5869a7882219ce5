/*
 * Drives the Test tab's Single Test, Explain and Generate buttons on a shown form, runs Test
 * Command through a controller over FakeManagerView, checks the docking of two boxes, and works
 * the Help tab's topic view and CHM messages. Each test gets its own shown form and temporary
 * folder, and the form is disposed afterwards. Text boxes on a tab are told apart only by
 * Multiline: the single multiline one is the output, the rest are inputs in a fixed order.
 */
using ManagerUiMvc.Controllers;
using ManagerUiMvc.Models;
using ManagerUiMvc.Services;
using ManagerUiMvc.Views;

namespace ManagerUiMvc.Tests;

/// <summary>
/// The Test and Help tabs, driven through their own buttons on a shown MainForm with the Test tab,
/// and Test Command through the controller.
/// </summary>
public sealed class TestTabTests : IDisposable
{
    /// <summary>
    /// showTestTab: true is what gives OpenTab("Test") a page to find.
    /// </summary>
    private readonly MainForm _form = new(showTestTab: true);
    private readonly string _folder = TestSupport.NewFolder();

    public TestTabTests() => _form.Show();

    public void Dispose() => _form.Dispose();

    /// <summary>
    /// Selects the tab, since a button on a hidden page does not click.
    /// </summary>
    private TabPage OpenTab(string text)
    {
        var tab = TestSupport.FindTab(_form, text);
        ((TabControl)tab.Parent).SelectedTab = tab;
        return tab;
    }

    /// <summary>
    /// Single throws if the tab has no multiline TextBox or more than one, so a layout change
    /// surfaces here.
    /// </summary>
    private static TextBox Output(TabPage tab) => TestSupport.FindAll<TextBox>(tab).Single(x => x.Multiline);

    /// <summary>
    /// FileList, Wdx expr, Params, Cmd line and TmpIni, in that order.
    /// </summary>
    private static List<TextBox> Inputs(TabPage tab) => TestSupport.FindAll<TextBox>(tab).Where(x => !x.Multiline).ToList();

    [Fact]
    public void SingleTestRunsTheActiveExeOnTheTemporaryIni()
    {
        var tab = OpenTab("Test");
        var inputs = Inputs(tab);
        // Points the active exe at TestSupport.StubExe, whose printed output the assertions below
        // read back.
        _form.ActiveExePathText = TestSupport.StubExe;
        // inputs[0] is FileList, and WriteFile returns the path of the list it created.
        inputs[0].Text = TestSupport.WriteFile(_folder, "wl.lst", "/data/a.txt\n");
        inputs[2].Text = "\"two words\" /flag";

        TestSupport.FindButton(tab, "Single Test").PerformClick();
        TestSupport.WaitFor(() => Output(tab).Text.StartsWith("Exit code"));

        // Dropping CR makes the split give the same lines for CRLF and LF output.
        var lines = Output(tab).Text.Replace("\r", "").Split('\n');
        Assert.Equal("Exit code: 0", lines[0]);
        // After the exit code line and the one following it, the next two lines must be -ixI and
        // the path shown in the TmpIni box.
        Assert.Equal(["-ixI", inputs[4].Text], lines.Skip(2).Take(2));
        Assert.Contains("cmd=echo %Name@ShellDetails%", lines);
        Assert.Contains("/data/a.txt", lines);
        // The quoted Params value must arrive as the single item "two words" right after My_Test,
        // with /flag next.
        Assert.Equal(["My_Test", "two words", "/flag"], lines.SkipWhile(x => x != "My_Test").Take(3));
    }

    [Fact]
    public void ExplainWritesAReportOfTheTemporaryIni()
    {
        var tab = OpenTab("Test");
        // Deleting the TmpIni file and the report first means the click itself must recreate both.
        var tempIni = Inputs(tab)[4].Text;
        var report = Path.Combine(Path.GetDirectoryName(tempIni)!, "utcbl64-single-test-explained.html");
        File.Delete(tempIni);
        File.Delete(report);

        TestSupport.FindButton(tab, "Explain").PerformClick();

        // The report is read straight after the click with no wait, so Explain must have written
        // it before returning.
        var html = File.ReadAllText(report);
        Assert.Contains("[My_Test]</code></td><td>Section: Command section invoked from the Manager Test pane", html);
    }

    [Fact]
    public void GenerateOpensTheTemporaryIniInTheEditorThroughCmd()
    {
        var tab = OpenTab("Test");
        var copy = Path.Combine(_folder, "copy.ini");
        // With this editor command, opening the ini copies it to copy.ini, which the wait then
        // checks for the [My_Test] section.
        _form.DefaultEditorText = "cp $F " + copy;

        TestSupport.FindButton(tab, "Generate+Edit tmpIni").PerformClick();
        TestSupport.WaitFor(() => File.Exists(copy) && File.ReadAllText(copy).Contains("[My_Test]"));

        Assert.StartsWith("Temporary ini generated and opened", Output(tab).Text);
    }

    [Fact]
    public void TestCommandRunsTheShownCommandWithItsEdits()
    {
        var view = new FakeManagerView { ActiveExePathText = TestSupport.StubExe };
        // Only the controller's hookup to the view is needed; the ini holds one Build section with
        // cmd=echo one.
        _ = new ManagerController(view, new IniConfigService(), TestSupport.WriteFile(_folder, "u.ini", "[Build]\ncmd=echo one\n"));
        // The edit replaces echo one, so the output must show the edited command rather than the
        // file's.
        view.EditCommand(new CommandEditModel { CmdText = "echo edited" });

        view.RunCommandTest();
        TestSupport.WaitFor(() => view.TestOutput is not null);

        var lines = view.TestOutput!.Replace("\r", "").Split('\n');
        Assert.Equal(["Build", "Exit code: 0", "--- stdout ---", "-dxI"], lines.Take(4));
        Assert.Contains("cmd=echo edited", lines);
        // Reversed, skipping to the stderr header and then two more lines lands on the line two
        // above that header, which must again be Build.
        Assert.Equal("Build", lines.Reverse().SkipWhile(x => x != "--- stderr ---").Skip(2).First());
    }

    [Fact]
    public void TestCommandNeedsAnExistingExeAndAShownCommand()
    {
        var view = new FakeManagerView { ActiveExePathText = Path.Combine(_folder, "missing.exe") };
        _ = new ManagerController(view, new IniConfigService(), Path.Combine(_folder, "none.ini"));

        // The first run fails on the missing exe; the second has a real exe but no shown command,
        // since none.ini does not exist, so it fails on that; neither sets TestOutput.
        view.RunCommandTest();
        view.ActiveExePathText = TestSupport.StubExe;
        view.RunCommandTest();

        Assert.Equal(2, view.Errors.Count);
        Assert.Contains("utcbl64.exe", view.Errors[0]);
        Assert.Contains("Command tab", view.Errors[1]);
        Assert.Null(view.TestOutput);
    }

    [Fact]
    public void DockedBoxesAreNotCoveredByThePanelsAboveThem()
    {
        var output = Output(OpenTab("Test"));
        // The Shells tab's ini box is the only TextBox whose parent is not a TableLayoutPanel.
        var shellIni = TestSupport.FindAll<TextBox>(OpenTab("Shells")).Single(x => x.Parent is not TableLayoutPanel);

        // The output box's top must equal the bottom of the sibling panel, so the docking order
        // keeps that panel from overlapping it.
        Assert.Equal(output.Parent.Controls.OfType<Panel>().Single().Bottom, output.Top);
        Assert.Equal(TestSupport.FindAll<TableLayoutPanel>(shellIni.Parent.Parent).Single().Bottom, shellIni.Parent.Top);
        Assert.True(shellIni.Top >= shellIni.Parent.Controls.OfType<Label>().Single().Bottom);
    }

    [Fact]
    public void HelpTabShowsOverviewDetailsAndSampleOfATopic()
    {
        var tab = OpenTab("Help");

        // The topic text is read right after the selection, so choosing "cmd" must fill the
        // RichTextBox synchronously.
        TestSupport.FindAll<ComboBox>(tab).Single().SelectedItem = "cmd";

        var text = TestSupport.FindAll<RichTextBox>(tab).Single().Text;
        Assert.Contains("Overview\nMain per-item command lines.", text.Replace("\r", ""));
        Assert.Contains("Details\nThis is the repeated block", text.Replace("\r", ""));
        Assert.Contains("Sample\ncmd=echo $f", text.Replace("\r", ""));
    }

    [Fact]
    public void ChmHelpSaysWhenTheFileIsMissing()
    {
        var tab = OpenTab("Help");

        TestSupport.FindButton(tab, "Open CHM Help").PerformClick();
        Assert.StartsWith("CHM help file was not found", TestSupport.FindAll<TextBox>(tab).Single().Text);

        // With no CHM file, Open Topic reports through a label that may sit anywhere on the form,
        // so the search covers the whole form.
        TestSupport.FindButton(tab, "Open Topic in CHM").PerformClick();
        Assert.Contains(TestSupport.FindAll<Label>(_form), x => x.Text == "CHM not found");
    }
}
