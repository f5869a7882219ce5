/*
 * Converts shell names between the stored section form and the bare form. Section names become
 * lowercase with a "shell." prefix. The selector and display forms strip a leading "shell." in any
 * case and keep the casing of the rest. Null or blank input gives an empty string in all three
 * methods.
 */
namespace ManagerUiMvc.Services;

public static class IniName
{
    public static string NormalizeShellSectionName(string? name)
    {
        var value = (name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // For example, " Bash " gives "shell.bash" and "Shell.Zsh" gives "shell.zsh".
        var lower = value.ToLowerInvariant();
        return lower.StartsWith("shell.", StringComparison.Ordinal)
            ? lower
            : "shell." + lower;
    }

    public static string NormalizeShellSelector(string? selector)
    {
        var value = (selector ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // 6 is the length of "shell.", so "Shell.Bash" gives "Bash".
        return value.StartsWith("shell.", StringComparison.OrdinalIgnoreCase)
            ? value[6..]
            : value;
    }

    public static string NormalizeShellDisplayName(string? section)
    {
        var value = (section ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.StartsWith("shell.", StringComparison.OrdinalIgnoreCase)
            ? value[6..]
            : value;
    }
}
