namespace ManagerUiMvc.Models;

/// <summary>
/// The Command tab's fields; the text fields hold one entry per line.
/// </summary>
public sealed class CommandEditModel
{
    public string ShellSelector { get; init; } = string.Empty;
    public string IniDirectivesText { get; init; } = string.Empty;
    public string PreText { get; init; } = string.Empty;
    public string CmdText { get; init; } = string.Empty;
    public string EndText { get; init; } = string.Empty;
}
