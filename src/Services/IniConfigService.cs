/*
 * Reads and writes an INI-style configuration as an IniModel. Load walks the file line by line and
 * tracks the current section and the last pre/cmd/end key seen. It sends each key to one of three
 * places: the default settings, a shell profile (sections starting "shell.") or a command profile
 * (any other section). Save writes the file back in a fixed order: the default section, then shell
 * sections, then commands. List entries become key=value lines again, while entries starting with
 * ';' are written unchanged. BackupIfExists copies an existing file to a timestamped name and is
 * meant to be called before Save overwrites it.
 */
using ManagerUiMvc.Models;
using System.Text;

namespace ManagerUiMvc.Services;

public sealed class IniConfigService : IIniConfigService
{
    public IniModel Load(string path)
    {
        // A missing file gives an empty model instead of an exception.
        var model = new IniModel();
        if (!File.Exists(path))
        {
            return model;
        }

        var lines = File.ReadAllLines(path);
        string currentSection = string.Empty;
        // Holds the last pre/cmd/end key seen in this section, so that the ';' comment lines after
        // it join the same list. It resets to "ini" at every section header.
        string activeList = "ini";

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // A header is trimmed inside the brackets, so "[ Shell.Bash ]" gives currentSection
            // "Shell.Bash".
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                currentSection = line[1..^1].Trim();
                activeList = "ini";
                continue;
            }

            if (line.StartsWith(';'))
            {
                // Comment lines that come before the first section header are dropped.
                if (string.IsNullOrWhiteSpace(currentSection))
                {
                    continue;
                }

                var lower = currentSection.ToLowerInvariant();
                if (lower.StartsWith("shell.", StringComparison.Ordinal))
                {
                    // Shell comments always go to IniDirectives, whatever activeList says. Save
                    // writes them back as they are because they start with ';'.
                    var shell = EnsureShell(model, IniName.NormalizeShellSectionName(currentSection));
                    shell.IniDirectives.Add(line);
                    continue;
                }

                // Comments inside default/global/tcbl sections are discarded, so they do not
                // survive a save.
                if (IsDefaultSection(lower))
                {
                    continue;
                }

                // For example, after "cmd=echo hi" a following "; note" is stored in CmdLines and
                // is written back among the cmd lines.
                var command = EnsureCommand(model, currentSection);
                switch (activeList)
                {
                    case "pre":
                        command.PreLines.Add(line);
                        break;
                    case "cmd":
                        command.CmdLines.Add(line);
                        break;
                    case "end":
                        command.EndLines.Add(line);
                        break;
                    default:
                        command.IniDirectives.Add(line);
                        break;
                }

                continue;
            }

            var separatorIndex = line.IndexOf('=');
            // Lines with no '=' and key lines before any section header are ignored.
            if (separatorIndex < 0 || string.IsNullOrWhiteSpace(currentSection))
            {
                continue;
            }

            // The line is split at the first '=', so "cmd=a=b" gives key "cmd" and value "a=b".
            var key = line[..separatorIndex].Trim();
            var value = line[(separatorIndex + 1)..].Trim();
            var sectionLower = currentSection.ToLowerInvariant();
            var keyLower = key.ToLowerInvariant();

            // This runs before any section check, so a pre/cmd/end key in any section changes
            // where later comments in that section go.
            if (keyLower is "pre" or "cmd" or "end")
            {
                activeList = keyLower;
            }

            // Only editor, shell, superwdx64 and debug are taken from the default sections, and a
            // repeated key overwrites the earlier value. Other keys in those sections fall through
            // to the command branch below.
            if (IsDefaultSection(sectionLower) && keyLower == "editor")
            {
                model.DefaultEditor = value;
                continue;
            }

            if (IsDefaultSection(sectionLower) && keyLower == "shell")
            {
                model.DefaultShell = value;
                continue;
            }

            if (IsDefaultSection(sectionLower) && keyLower == "superwdx64")
            {
                model.Superwdx64Path = value;
                continue;
            }

            if (IsDefaultSection(sectionLower) && keyLower == "debug")
            {
                model.Debug = NormalizeDebugValue(value);
                continue;
            }

            // The section name is normalized to lowercase with a "shell." prefix, so
            // "[Shell.Bash]" and "[shell.bash]" fill one profile. replace and ini values add up,
            // the other keys keep their last value, and unknown keys are ignored but still create
            // the profile.
            if (sectionLower.StartsWith("shell.", StringComparison.Ordinal))
            {
                var shell = EnsureShell(model, IniName.NormalizeShellSectionName(currentSection));
                switch (keyLower)
                {
                    case "extension":
                        shell.Extension = value;
                        break;
                    case "exec":
                        shell.Exec = value;
                        break;
                    case "editor":
                        shell.Editor = value;
                        break;
                    case "output_type":
                        shell.OutputType = value;
                        break;
                    case "escape":
                        shell.Escape = value;
                        break;
                    case "replace":
                        shell.ReplaceLines.Add(value);
                        break;
                    case "ini":
                        shell.IniDirectives.Add(value);
                        break;
                }

                continue;
            }

            // Every other section becomes a command profile. Unknown keys are dropped, but the
            // profile is still created.
            var profile = EnsureCommand(model, currentSection);
            switch (keyLower)
            {
                case "shell":
                    profile.ShellSelector = value;
                    break;
                case "ini":
                    profile.IniDirectives.Add(value);
                    break;
                case "pre":
                    profile.PreLines.Add(value);
                    break;
                case "cmd":
                    profile.CmdLines.Add(value);
                    break;
                case "end":
                    profile.EndLines.Add(value);
                    break;
            }
        }

        return model;
    }

    /// <summary>
    /// Returns the backup path, or null when there is no file to copy. The suffix uses local time
    /// in the form yyyyMMdd-HHmmss, so two backups in the same second overwrite each other.
    /// </summary>
    public string? BackupIfExists(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var backup = path + ".bak." + stamp;
        File.Copy(path, backup, overwrite: true);
        return backup;
    }

    /// <summary>
    /// Rebuilds the whole file from the model and replaces any existing content.
    /// </summary>
    public void Save(string path, IniModel model)
    {
        var lines = new List<string>
        {
            "; Managed by tools/ManagerUiMvc",
            string.Empty
        };

        // The default section is written only if some value is set. Debug "0" counts as unset, so
        // a model with empty strings and Debug "0" produces no [default] section.
        if (!string.IsNullOrWhiteSpace(model.DefaultEditor) ||
            !string.IsNullOrWhiteSpace(model.DefaultShell) ||
            !string.IsNullOrWhiteSpace(model.Superwdx64Path) ||
            model.Debug != "0")
        {
            lines.Add("[default]");
            if (!string.IsNullOrWhiteSpace(model.DefaultEditor))
            {
                lines.Add($"editor={model.DefaultEditor}");
            }

            if (!string.IsNullOrWhiteSpace(model.DefaultShell))
            {
                lines.Add($"shell={model.DefaultShell}");
            }

            if (!string.IsNullOrWhiteSpace(model.Superwdx64Path))
            {
                lines.Add($"superwdx64={model.Superwdx64Path}");
            }

            if (model.Debug != "0")
            {
                lines.Add($"debug={model.Debug}");
            }

            lines.Add(string.Empty);
        }

        // Shell sections (output before tcbl commands)
        foreach (var shell in model.Shells)
        {
            // The name is normalized again, so a profile whose SectionName lacks the prefix is
            // still written as "[shell.x]". Profiles with blank names are skipped.
            var sectionName = IniName.NormalizeShellSectionName(shell.SectionName);
            if (string.IsNullOrWhiteSpace(sectionName))
            {
                continue;
            }

            lines.Add($"[{sectionName}]");
            if (!string.IsNullOrWhiteSpace(shell.Extension)) lines.Add($"extension={shell.Extension}");
            if (!string.IsNullOrWhiteSpace(shell.Exec)) lines.Add($"exec={shell.Exec}");
            if (!string.IsNullOrWhiteSpace(shell.Editor)) lines.Add($"editor={shell.Editor}");
            if (!string.IsNullOrWhiteSpace(shell.OutputType)) lines.Add($"output_type={shell.OutputType}");
            if (!string.IsNullOrWhiteSpace(shell.Escape)) lines.Add($"escape={shell.Escape}");
            foreach (var replace in shell.ReplaceLines)
            {
                if (!string.IsNullOrWhiteSpace(replace)) lines.Add($"replace={replace}");
            }

            foreach (var dir in shell.IniDirectives)
            {
                // Entries starting with ';' are comments kept by Load and are written raw.
                // Everything else gets its key prefix back.
                if (dir.StartsWith(';')) lines.Add(dir);
                else lines.Add($"ini={dir}");
            }

            lines.Add(string.Empty);
        }

        // tcbl commands
        foreach (var command in model.Commands)
        {
            // Commands with blank names are not written.
            if (string.IsNullOrWhiteSpace(command.Name))
            {
                continue;
            }

            lines.Add($"[{command.Name}]");
            if (!string.IsNullOrWhiteSpace(command.ShellSelector)) lines.Add($"shell={command.ShellSelector}");
            foreach (var dir in command.IniDirectives)
            {
                if (dir.StartsWith(';')) lines.Add(dir);
                else lines.Add($"ini={dir}");
            }

            foreach (var line in command.PreLines)
            {
                if (line.StartsWith(';')) lines.Add(line);
                else lines.Add($"pre={line}");
            }

            foreach (var line in command.CmdLines)
            {
                if (line.StartsWith(';')) lines.Add(line);
                else lines.Add($"cmd={line}");
            }

            foreach (var line in command.EndLines)
            {
                if (line.StartsWith(';')) lines.Add(line);
                else lines.Add($"end={line}");
            }

            lines.Add(string.Empty);
        }

        // Lines are joined with CRLF. Because the last entry is empty, the file ends with a line
        // break. UTF8Encoding(true) writes a byte order mark.
        var data = string.Join("\r\n", lines);
        File.WriteAllText(path, data, new UTF8Encoding(true));
    }

    private static bool IsDefaultSection(string sectionLower)
    {
        // Three names, already lowercased by the caller, all mean the default section.
        return sectionLower is "default" or "global" or "tcbl";
    }

    private static string NormalizeDebugValue(string value)
    {
        // Any value other than "1" or "2", including an empty one, becomes "0".
        return value.Trim() switch
        {
            "1" => "1",
            "2" => "2",
            _ => "0"
        };
    }

    private static ShellProfile EnsureShell(IniModel model, string sectionName)
    {
        // Shell sections are matched case-insensitively, unlike commands.
        var existing = model.Shells.FirstOrDefault(x => string.Equals(x.SectionName, sectionName, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var created = new ShellProfile { SectionName = sectionName };
        model.Shells.Add(created);
        return created;
    }

    private static CommandProfile EnsureCommand(IniModel model, string name)
    {
        // Command names are matched exactly and case-sensitively, so "[Build]" and "[build]"
        // become two separate commands.
        var existing = model.Commands.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal));
        if (existing is not null)
        {
            return existing;
        }

        var created = new CommandProfile { Name = name };
        model.Commands.Add(created);
        return created;
    }
}
