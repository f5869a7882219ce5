/*
 * Drives ManagerController end to end and checks the INI file it saves. Two tests join the real
 * MainForm and click its controls, and the rest use FakeManagerView, queuing dialog answers before
 * each action. Every test writes Sample to a fresh folder and builds the controller on that path.
 * It then makes changes through the view and reloads the file with IniConfigService to check the
 * result. The form, when made, is disposed with the test class.
 */
using ManagerUiMvc.Controllers;
using ManagerUiMvc.Models;
using ManagerUiMvc.Services;
using ManagerUiMvc.Views;

namespace ManagerUiMvc.Tests;

public sealed class ManagerControllerTests : IDisposable
{
    /// <summary>
    /// The sample has two shells whose section names differ in case, an output_type of utf16 that
    /// loads as "utf-16le", and a comment inside Build's cmd lines.
    /// </summary>
    private const string Sample =
        "[default]\neditor=vi $f\nshell=bash\ndebug=1\n" +
        "[shell.bash]\nextension=sh\noutput_type=utf16\nreplace=a b\n[Shell.Pwsh]\nextension=ps1\n" +
        "[Build]\nshell=bash\ncmd=echo one\n; in cmd\n[Deploy]\ncmd=echo deploy\n";

    private readonly string _folder = TestSupport.NewFolder();
    private readonly IniConfigService _service = new();
    private MainForm? _form;

    /// <summary>
    /// Only the form needs disposing; the fake view and the files are left behind.
    /// </summary>
    public void Dispose() => _form?.Dispose();

    private string SamplePath => Path.Combine(_folder, "utcbl64.ini");

    /// <summary>
    /// Joins the real form, service and controller as Program does, with the form shown.
    /// </summary>
    private MainForm StartForm()
    {
        // The file is written before the controller is built, because the fields and lists are
        // filled with no further call.
        File.WriteAllText(SamplePath, Sample);
        _form = new MainForm();
        // The controller is not stored; the view's events hold the handlers that keep it working.
        _ = new ManagerController(_form, _service, SamplePath);
        _form.Show();
        return _form;
    }

    /// <summary>
    /// The same as StartForm but with the fake view, and the file text can be replaced for a test.
    /// </summary>
    private FakeManagerView StartFake(string text = Sample)
    {
        File.WriteAllText(SamplePath, text);
        var view = new FakeManagerView();
        _ = new ManagerController(view, _service, SamplePath);
        return view;
    }

    [Fact]
    public void LoadFillsTheFieldsAndLists()
    {
        var form = StartForm();

        // The first list holds shells and the second holds commands, in the order the controls are
        // found. Shells are shown without the "shell." prefix, so "Shell.Pwsh" appears as "pwsh".
        var lists = TestSupport.FindAll<ListBox>(form);
        Assert.Equal(["bash", "pwsh"], lists[0].Items.Cast<string>());
        Assert.Equal(["Build", "Deploy"], lists[1].Items.Cast<string>());
        Assert.Equal(("vi $f", "bash", "1"), (form.DefaultEditorText, form.DefaultShellText, form.DebugText));
        Assert.Equal(("bash", "sh", "a b"), (form.SelectedShellName, form.ShellEditor.Extension, form.ShellEditor.ReplaceLinesText));
        Assert.Equal("utf-16le", form.ShellEditor.OutputType);
        // The editor may hold CRLF, so line endings are made uniform before comparing.
        Assert.Equal("echo one\n; in cmd", form.CommandEditor.CmdText.Replace("\r\n", "\n"));
    }

    [Fact]
    public void EditedCommandAndDefaultsAreSavedWithABackup()
    {
        var form = StartForm();
        // The second CmdEditorControl is the cmd field of the Command tab.
        var cmdEditor = TestSupport.FindAll<CmdEditorControl>(form)[1];

        cmdEditor.AppendText("\necho two");
        form.DefaultEditorText = "code $f";
        // Switching to Deploy before saving checks that Build's unsaved edit survives a change of
        // selection.
        TestSupport.FindAll<ListBox>(form)[1].SelectedIndex = 1;
        Assert.Equal("echo deploy", form.CommandEditor.CmdText);
        TestSupport.FindButton(form, "Save").PerformClick();

        var saved = _service.Load(SamplePath);
        Assert.Equal(["echo one", "; in cmd", "echo two"], saved.Commands[0].CmdLines);
        Assert.Equal(["echo deploy"], saved.Commands[1].CmdLines);
        Assert.Equal("code $f", saved.DefaultEditor);
        Assert.Contains("[default]\r\neditor=code $f", File.ReadAllText(SamplePath));
        // There is exactly one backup, and it holds the file as it was before the save.
        var backup = Assert.Single(Directory.GetFiles(_folder, "utcbl64.ini.bak.*"));
        Assert.Equal(Sample, File.ReadAllText(backup));
    }

    [Fact]
    public void ShellsAndCommandsAreAddedAndRemoved()
    {
        var view = StartFake();

        // Each answer is queued just before the add call that prompts for the name; "Zsh" is
        // stored as "zsh".
        view.Answers.Enqueue("Zsh");
        view.AddShell();
        view.Answers.Enqueue("Test");
        view.AddCommand();
        Assert.Equal(["bash", "pwsh", "zsh"], view.ShellNames);
        Assert.Equal(("zsh", "Test"), (view.SelectedShellName, view.SelectedCommandName));
        // A section with no keys is not read back, so each new one gets a line.
        view.EditShell(new ShellEditModel { Extension = "zsh" });
        view.EditCommand(new CommandEditModel { CmdText = "echo test" });

        view.SelectShell("bash");
        // Removal asks first, so a Yes is queued before each remove call.
        view.Confirmations.Enqueue(DialogResult.Yes);
        view.RemoveShell();
        view.SelectCommand("Build");
        view.Confirmations.Enqueue(DialogResult.Yes);
        view.RemoveCommand();
        view.Save();

        var saved = _service.Load(SamplePath);
        Assert.Equal(["shell.pwsh", "shell.zsh"], saved.Shells.Select(x => x.SectionName));
        Assert.Equal(["Deploy", "Test"], saved.Commands.Select(x => x.Name));
        // After the selected command is removed, the command editor is left empty.
        Assert.Equal(string.Empty, view.CommandEditor.CmdText);
    }

    [Fact]
    public void DuplicateNamesAndDeclinedRemovalsChangeNothing()
    {
        var view = StartFake();

        // "SHELL.BASH" normalises to the existing bash shell and "Build" repeats a command name,
        // so these two adds each show an error. "build" differs only in case and is accepted.
        view.Answers.Enqueue("SHELL.BASH");
        view.AddShell();
        view.Answers.Enqueue("Build");
        view.AddCommand();
        view.Answers.Enqueue("build");
        view.AddCommand();
        // Answering No leaves the shell list unchanged.
        view.Confirmations.Enqueue(DialogResult.No);
        view.RemoveShell();

        Assert.Equal(2, view.Errors.Count);
        Assert.Equal(["bash", "pwsh"], view.ShellNames);
        Assert.Equal(["Build", "Deploy", "build"], view.CommandNames);
    }

    [Fact]
    public void OnlyEditedProfilesChangeAndSelectorsAreNormalised()
    {
        var view = StartFake();

        view.SelectShell("pwsh");
        view.SelectCommand("Deploy");
        // The selector is saved as "Pwsh". The cmd text is split on both CRLF and LF, and blank or
        // whitespace-only lines are dropped, giving a, b and c.
        view.EditCommand(new CommandEditModel { ShellSelector = "Shell.Pwsh", CmdText = "a\r\n\r\nb\n  \nc", PreText = "p" });
        view.SelectCommand("Build");
        view.Save();

        var saved = _service.Load(SamplePath);
        Assert.Equal("shell.pwsh", saved.Shells[1].SectionName);
        Assert.Equal("Pwsh", saved.Commands[1].ShellSelector);
        Assert.Equal(["a", "b", "c"], saved.Commands[1].CmdLines);
        Assert.Equal(["p"], saved.Commands[1].PreLines);
        // Build was selected but not edited, so its lines and comment are saved as loaded.
        Assert.Equal(["echo one", "; in cmd"], saved.Commands[0].CmdLines);
    }

    [Fact]
    public void CancelAtTheUnsavedEditsPromptKeepsTheEdits()
    {
        var view = StartFake();
        view.EditShell(new ShellEditModel { Extension = "bash" });
        Assert.True(view.ShellDirty);

        // Cancel at the unsaved-edits prompt stops the reload and keeps the dirty edit for the
        // later save.
        view.Confirmations.Enqueue(DialogResult.Cancel);
        view.Load();

        // An empty queue shows the prompt was asked exactly once.
        Assert.Empty(view.Confirmations);
        Assert.True(view.ShellDirty);
        view.Save();
        Assert.Equal("bash", _service.Load(SamplePath).Shells[0].Extension);
    }

    [Fact]
    public void YesAtThePromptSavesBeforeBrowsingToAnotherFile()
    {
        var view = StartFake();
        var other = TestSupport.WriteFile(_folder, "other.ini", "[Other]\ncmd=x\n");
        view.EditCommand(new CommandEditModel { CmdText = "changed" });

        // The confirmation is answered before the file dialog, matching the order the controller
        // asks in.
        view.Confirmations.Enqueue(DialogResult.Yes);
        view.Answers.Enqueue(other);
        view.BrowseIni();

        Assert.Equal(["changed"], _service.Load(SamplePath).Commands[0].CmdLines);
        // After the switch, the new file is loaded, its first command is selected and the dirty
        // flag is cleared.
        Assert.Equal((other, "Other", false), (view.IniPath, view.SelectedCommandName, view.CommandDirty));
    }

    [Fact]
    public void SaveWithABlankPathShowsAnError()
    {
        var view = StartFake();
        // A whitespace-only path counts as blank.
        view.IniPath = " ";

        view.Save();

        Assert.Single(view.Errors);
        // No backup is made, which shows the save stopped before touching any file.
        Assert.Empty(Directory.GetFiles(_folder, "*.bak.*"));
    }

    [Fact]
    public void BrowseFillsTheActiveExeAndPluginFieldsUnlessCancelled()
    {
        var view = StartFake();

        view.Answers.Enqueue("/opt/utcbl64.exe");
        view.BrowseExe();
        // A null answer stands for a cancelled dialog and leaves the field unchanged until the
        // next browse fills it.
        view.Answers.Enqueue(null);
        view.BrowseWdx();
        view.Answers.Enqueue("/opt/superwdx64.wdx64");
        view.BrowseWdx();

        Assert.Equal(("/opt/utcbl64.exe", "/opt/superwdx64.wdx64"), (view.ActiveExePathText, view.Superwdx64PathText));
    }
}
