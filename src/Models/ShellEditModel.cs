namespace ManagerUiMvc.Models;

/// <summary>
/// The Shells tab's fields; the list fields hold one entry per line.
/// </summary>
public sealed class ShellEditModel
{
    public string Extension { get; init; } = string.Empty;
    public string Exec { get; init; } = string.Empty;
    public string Editor { get; init; } = string.Empty;
    public string OutputType { get; init; } = string.Empty;
    public string Escape { get; init; } = string.Empty;
    public string ReplaceLinesText { get; init; } = string.Empty;
    public string IniDirectivesText { get; init; } = string.Empty;
}
