namespace ManagerUiMvc.Models;

/// <summary>
/// One command section. Each list may hold ';' comments, which are written back in place.
/// </summary>
public sealed class CommandProfile
{
    public string Name { get; set; } = string.Empty;
    public string ShellSelector { get; set; } = string.Empty;
    public List<string> IniDirectives { get; } = [];
    public List<string> PreLines { get; } = [];
    public List<string> CmdLines { get; } = [];
    public List<string> EndLines { get; } = [];
}
