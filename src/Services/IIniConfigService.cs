using ManagerUiMvc.Models;

namespace ManagerUiMvc.Services;

/// <summary>
/// Reads and writes the settings file, so the controller can be driven without the disk.
/// </summary>
public interface IIniConfigService
{
    IniModel Load(string path);

    /// <summary>
    /// Copies the file beside itself and returns the copy's path, or null when there is no file.
    /// </summary>
    string? BackupIfExists(string path);

    void Save(string path, IniModel model);
}
