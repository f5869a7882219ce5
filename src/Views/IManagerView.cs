using ManagerUiMvc.Models;

namespace ManagerUiMvc.Views;

/// <summary>
/// What the controller sees of the main window: its requests as events, its fields as properties,
/// and its dialogs as methods.
/// </summary>
public interface IManagerView
{
    event Action? BrowseIniRequested;
    event Action? LoadRequested;
    event Action? SaveRequested;
    event Action? BrowseActiveExeRequested;
    event Action? BrowseWdxRequested;
    event Action? AddShellRequested;
    event Action? RemoveShellRequested;
    event Action<string?>? ShellSelectionChanged;
    event Action? ShellFieldsEdited;
    event Action? AddCommandRequested;
    event Action? RemoveCommandRequested;
    event Action<string?>? CommandSelectionChanged;
    event Action? CommandFieldsEdited;
    event Action? RunCommandTestRequested;

    string IniPath { get; set; }
    string ActiveExePathText { get; set; }
    string DefaultEditorText { get; set; }
    string DefaultShellText { get; set; }
    string Superwdx64PathText { get; set; }
    string DebugText { get; set; }
    string? SelectedShellName { get; set; }
    string? SelectedCommandName { get; set; }
    ShellEditModel ShellEditor { get; set; }
    CommandEditModel CommandEditor { get; set; }

    void SetShellNames(IReadOnlyList<string> names);
    void SetCommandNames(IReadOnlyList<string> names);
    void SetStatus(string message);
    void SetShellDirty(bool dirty);
    void SetCommandDirty(bool dirty);

    /// <summary>
    /// The browse dialogs return the chosen file, or null when cancelled.
    /// </summary>
    string? BrowseIniFile(string initialPath);
    string? BrowseExeFile(string initialPath);
    string? BrowseWdxFile(string initialPath);

    /// <summary>
    /// Returns null when cancelled or left blank.
    /// </summary>
    string? PromptForText(string title, string prompt, string defaultValue);
    DialogResult ConfirmYesNo(string title, string message);
    DialogResult ConfirmYesNoCancel(string title, string message);
    void ShowError(string title, string message);
    void ShowCommandTestOutput(string commandName, string output);
}
