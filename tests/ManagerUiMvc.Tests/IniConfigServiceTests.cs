/*
 * Checks that IniConfigService reads an INI file into an IniModel and writes it back, and that
 * IniName normalises names. Most tests write text to a file, load it, and compare the parsed
 * defaults, shells and commands. The round-trip test saves, reloads and saves again to show the
 * output is stable and has a fixed layout. Each test instance gets its own temporary folder, so
 * files from one test never reach another.
 */
using ManagerUiMvc.Services;

namespace ManagerUiMvc.Tests;

public sealed class IniConfigServiceTests
{
    private readonly IniConfigService _service = new();
    /// <summary>
    /// A new folder is made for every test because xUnit creates a new instance of the class for
    /// each test.
    /// </summary>
    private readonly string _folder = TestSupport.NewFolder();

    /// <summary>
    /// Loading goes through a real file named in.ini, so every parse test also exercises file
    /// reading.
    /// </summary>
    private Models.IniModel LoadText(string text) => _service.Load(TestSupport.WriteFile(_folder, "in.ini", text));

    [Fact]
    public void RoundTripKeepsDefaultsShellsAndCommands()
    {
        // The comment before the first section is absent from the expected output, while comments
        // inside sections are kept in place.
        var model = LoadText(
            "; dropped before any section\n[default]\neditor=code $f\nshell=bash\nsuperwdx64=C:\\x.wdx64\ndebug=2\n" +
            "[shell.bash]\nextension=sh\nexec=bash $o\nreplace=\" \" _\nreplace=a b\nini=S 3\n; shell note\n" +
            "[Build]\nshell=bash\n; about ini\nini=# yyyy\npre=echo start\n; after pre\ncmd=set A=1\ncmd=echo $f\nend=echo done\n");
        var first = Path.Combine(_folder, "first.ini");
        _service.Save(first, model);
        var second = Path.Combine(_folder, "second.ini");
        // The second file is written from a reload of the first, so matching text proves that save
        // and load lose nothing.
        _service.Save(second, _service.Load(first));

        var text = File.ReadAllText(first);
        Assert.Equal(text, File.ReadAllText(second));
        // Output starts with a fixed header comment, uses CRLF line endings and puts one blank
        // line before each section. A leading byte-order mark is trimmed before the comparison.
        Assert.Equal(
            "; Managed by tools/ManagerUiMvc\r\n\r\n[default]\r\neditor=code $f\r\nshell=bash\r\nsuperwdx64=C:\\x.wdx64\r\ndebug=2\r\n\r\n" +
            "[shell.bash]\r\nextension=sh\r\nexec=bash $o\r\nreplace=\" \" _\r\nreplace=a b\r\nini=S 3\r\n; shell note\r\n\r\n" +
            "[Build]\r\nshell=bash\r\n; about ini\r\nini=# yyyy\r\npre=echo start\r\n; after pre\r\ncmd=set A=1\r\ncmd=echo $f\r\nend=echo done\r\n",
            text.TrimStart('\uFEFF'));
    }

    [Fact]
    public void GlobalAndTcblSectionsAreReadAsDefaults()
    {
        // Both [global] and [TCBL] fill the default fields, and neither becomes a command.
        var model = LoadText("[global]\neditor=vi $f\n[TCBL]\nshell=ps1\nsuperwdx64=p.wdx64\n");

        Assert.Equal(("vi $f", "ps1", "p.wdx64"), (model.DefaultEditor, model.DefaultShell, model.Superwdx64Path));
        Assert.Empty(model.Commands);
    }

    /// <summary>
    /// " 2 " is trimmed and kept, while "3" falls outside the accepted values and loads as "0".
    /// </summary>
    [Theory]
    [InlineData(" 2 ", "2")]
    [InlineData("3", "0")]
    public void DebugKeepsOnlyOneAndTwo(string value, string expected)
    {
        Assert.Equal(expected, LoadText($"[default]\ndebug={value}\n").Debug);
    }

    [Fact]
    public void ShellSectionsMergeWhateverTheirCase()
    {
        // [Shell.Bash] and [shell.bash] merge into one shell with a lower-case section name,
        // taking extension from the first section and exec from the second.
        var model = LoadText("[Shell.Bash]\nextension=sh\n[shell.bash]\nexec=bash $o\nunknown=x\n");

        var shell = Assert.Single(model.Shells);
        Assert.Equal(("shell.bash", "sh", "bash $o"), (shell.SectionName, shell.Extension, shell.Exec));
    }

    [Fact]
    public void CommandNamesAreCaseSensitiveAndRepeatsAppend()
    {
        // [Build] and [build] are separate commands. The second [Build] adds "c" after "a" instead
        // of starting a new command.
        var model = LoadText("[Build]\ncmd=a\n[build]\ncmd=b\n[Build]\ncmd=c\n");

        Assert.Equal(["Build", "build"], model.Commands.Select(x => x.Name));
        Assert.Equal(["a", "c"], model.Commands[0].CmdLines);
    }

    [Fact]
    public void CommentsFollowTheLastPreCmdOrEndKey()
    {
        // Comments go to the ini directives until a pre, cmd or end key appears, and then follow
        // the latest of those keys. The shell= key does not move them, so "; still pre" stays with
        // pre. A new section starts back at directives.
        var model = LoadText(
            "; top\n[default]\n; in default\n[Build]\n; first\npre=p\n; after pre\nshell=x\n; still pre\ncmd=c\n; after cmd\nend=e\n; after end\n[Next]\n; back to ini\n");

        var build = model.Commands[0];
        Assert.Equal(["; first"], build.IniDirectives);
        Assert.Equal(["p", "; after pre", "; still pre"], build.PreLines);
        Assert.Equal(["c", "; after cmd"], build.CmdLines);
        Assert.Equal(["e", "; after end"], build.EndLines);
        Assert.Equal(["; back to ini"], model.Commands[1].IniDirectives);
    }

    [Fact]
    public void MissingFileGivesAnEmptyModel()
    {
        // With no file, the model has empty defaults and Debug "0" instead of throwing.
        var model = _service.Load(Path.Combine(_folder, "none.ini"));

        Assert.Equal(("", "0"), (model.DefaultEditor, model.Debug));
        Assert.Empty(model.Shells);
        Assert.Empty(model.Commands);
    }

    [Fact]
    public void BackupIfExistsCopiesTheFileBesideIt()
    {
        var path = TestSupport.WriteFile(_folder, "a.ini", "[x]\ncmd=y\n");

        // The backup is a copy named after the original plus ".bak." and a suffix. A missing file
        // gives null.
        var backup = _service.BackupIfExists(path);

        Assert.StartsWith(path + ".bak.", backup);
        Assert.Equal("[x]\ncmd=y\n", File.ReadAllText(backup!));
        Assert.Null(_service.BackupIfExists(Path.Combine(_folder, "none.ini")));
    }

    [Fact]
    public void IniNameNormalisesSectionsSelectorsAndDisplayNames()
    {
        // Section names are trimmed, lower-cased and given the "shell." prefix once; blank input
        // gives an empty string.
        Assert.Equal("shell.bash", IniName.NormalizeShellSectionName(" Bash "));
        Assert.Equal("shell.pwsh", IniName.NormalizeShellSectionName("SHELL.Pwsh"));
        Assert.Equal(string.Empty, IniName.NormalizeShellSectionName("  "));
        // Selectors lose a "shell." prefix in any case but keep the case of the rest ("Shell.Bash"
        // becomes "Bash"); display names lose the prefix.
        Assert.Equal("Bash", IniName.NormalizeShellSelector("Shell.Bash"));
        Assert.Equal("ps1", IniName.NormalizeShellSelector("ps1"));
        Assert.Equal("bash", IniName.NormalizeShellDisplayName("shell.bash"));
    }
}
