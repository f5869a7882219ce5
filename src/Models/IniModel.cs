namespace ManagerUiMvc.Models;

/// <summary>
/// The whole settings file: the [default] values, then shells and command sections in file order.
/// </summary>
public sealed class IniModel
{
    public string DefaultEditor { get; set; } = string.Empty;
    public string DefaultShell { get; set; } = string.Empty;
    public string Superwdx64Path { get; set; } = string.Empty;
    public string Debug { get; set; } = "0";
    public List<ShellProfile> Shells { get; } = [];
    public List<CommandProfile> Commands { get; } = [];
}
