namespace ManagerUiMvc.Models;

/// <summary>
/// One [shell.name] section. List entries keep their order; IniDirectives may hold ';' comments.
/// </summary>
public sealed class ShellProfile
{
    public string SectionName { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public string Exec { get; set; } = string.Empty;
    public string Editor { get; set; } = string.Empty;
    public string OutputType { get; set; } = string.Empty;
    public string Escape { get; set; } = string.Empty;
    public List<string> ReplaceLines { get; } = [];
    public List<string> IniDirectives { get; } = [];
}
