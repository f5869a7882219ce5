/*
 * Stands in for the manager window so a controller can be driven with no form on screen. Each
 * trigger method raises the matching event, and the controller subscribed to it reacts by calling
 * back into the view. Browse and prompt calls take their answers from Answers in order, and both
 * confirm calls share Confirmations. A test must therefore queue one entry per dialog before the
 * action that opens it, because dequeuing from an empty queue throws. Errors, lists, dirty flags
 * and test output are kept in properties so tests can check them afterwards.
 */
using ManagerUiMvc.Models;
using ManagerUiMvc.Views;

namespace ManagerUiMvc.Tests;

/// <summary>
/// A view double for the jobs that pass through a modal dialog: it answers prompts from its
/// queues and records errors and output instead of showing them.
/// </summary>
internal sealed class FakeManagerView : IManagerView
{
    /// <summary>
    /// These events are raised only by the trigger methods further down, so nothing happens until a
    /// test calls one.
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

    public string IniPath { get; set; } = string.Empty;
    public string ActiveExePathText { get; set; } = string.Empty;
    public string DefaultEditorText { get; set; } = string.Empty;
    public string DefaultShellText { get; set; } = string.Empty;
    public string Superwdx64PathText { get; set; } = string.Empty;
    public string DebugText { get; set; } = "0";
    public string? SelectedShellName { get; set; }
    public string? SelectedCommandName { get; set; }
    public ShellEditModel ShellEditor { get; set; } = new();
    public CommandEditModel CommandEditor { get; set; } = new();

    /// <summary>
    /// Only the controller sets these through SetShellNames and SetCommandNames, so they show what
    /// it last published.
    /// </summary>
    public IReadOnlyList<string> ShellNames { get; private set; } = [];
    public IReadOnlyList<string> CommandNames { get; private set; } = [];
    public bool ShellDirty { get; private set; }
    public bool CommandDirty { get; private set; }
    public List<string> Errors { get; } = [];
    /// <summary>
    /// All three browse methods and PromptForText consume this queue in turn; a queued null stands
    /// for a cancelled dialog.
    /// </summary>
    public Queue<string?> Answers { get; } = new();
    /// <summary>
    /// Yes/No and Yes/No/Cancel prompts draw from this one queue, so the queued order must match
    /// the order the controller asks in.
    /// </summary>
    public Queue<DialogResult> Confirmations { get; } = new();
    public string? TestOutput { get; private set; }

    public void SetShellNames(IReadOnlyList<string> names) => ShellNames = names;
    public void SetCommandNames(IReadOnlyList<string> names) => CommandNames = names;
    /// <summary>
    /// Status text is dropped because no test checks it.
    /// </summary>
    public void SetStatus(string message) { }
    public void SetShellDirty(bool dirty) => ShellDirty = dirty;
    public void SetCommandDirty(bool dirty) => CommandDirty = dirty;
    public string? BrowseIniFile(string initialPath) => Answers.Dequeue();
    public string? BrowseExeFile(string initialPath) => Answers.Dequeue();
    public string? BrowseWdxFile(string initialPath) => Answers.Dequeue();
    public string? PromptForText(string title, string prompt, string defaultValue) => Answers.Dequeue();
    public DialogResult ConfirmYesNo(string title, string message) => Confirmations.Dequeue();
    public DialogResult ConfirmYesNoCancel(string title, string message) => Confirmations.Dequeue();
    /// <summary>
    /// Only the message is kept, and tests count entries to see how many errors were raised.
    /// </summary>
    public void ShowError(string title, string message) => Errors.Add(message);
    /// <summary>
    /// The command name and its output are joined on a newline so one string can be checked.
    /// </summary>
    public void ShowCommandTestOutput(string commandName, string output) => TestOutput = commandName + "\n" + output;

    /// <summary>
    /// Each trigger uses ?.Invoke, so with no controller attached the call does nothing.
    /// </summary>
    public void Load() => LoadRequested?.Invoke();
    public void BrowseIni() => BrowseIniRequested?.Invoke();
    public void Save() => SaveRequested?.Invoke();
    public void BrowseExe() => BrowseActiveExeRequested?.Invoke();
    public void BrowseWdx() => BrowseWdxRequested?.Invoke();
    public void AddShell() => AddShellRequested?.Invoke();
    public void RemoveShell() => RemoveShellRequested?.Invoke();
    public void AddCommand() => AddCommandRequested?.Invoke();
    public void RemoveCommand() => RemoveCommandRequested?.Invoke();
    public void SelectShell(string? name) => ShellSelectionChanged?.Invoke(name);
    public void SelectCommand(string? name) => CommandSelectionChanged?.Invoke(name);
    public void RunCommandTest() => RunCommandTestRequested?.Invoke();

    /// <summary>
    /// Stands for typing into the Command tab: the fields change, then the edit is reported.
    /// </summary>
    public void EditCommand(CommandEditModel edit)
    {
        CommandEditor = edit;
        CommandFieldsEdited?.Invoke();
    }

    /// <summary>
    /// The same as EditCommand: the model is replaced first so the handler reads the new values,
    /// then ShellFieldsEdited is raised.
    /// </summary>
    public void EditShell(ShellEditModel edit)
    {
        ShellEditor = edit;
        ShellFieldsEdited?.Invoke();
    }
}
