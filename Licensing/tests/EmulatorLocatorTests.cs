using System;
using System.Collections.Generic;
using System.IO;
using App.Strings;
using Licensing;
using Xunit;

public sealed class EmulatorLocatorTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes recursively.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Creates an empty file and any missing folders under the test folder, and returns its full
    /// path.
    /// </summary>
    string Touch(params string[] parts)
    {
        var path = Path.Combine(folder, Path.Combine(parts));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void FindInstallationTakesRootsInPriorityOrder()
    {
        var hinted = Touch("A", StringTable.LoadText278());
        Touch("B", StringTable.LoadText297());
        Touch("C", StringTable.LoadText297());
        var candidates = new[] { Path.Combine(folder, "missing"), Path.Combine(folder, "C") };

        // An existing hinted file wins over both the root argument and the candidates. The root
        // becomes the hint's folder.
        Assert.Equal(new EmulatorInstallation(Path.Combine(folder, "A"), hinted, null, null), EmulatorLocator.FindInstallation(Path.Combine(folder, "B"), hinted, candidates));
        File.Delete(hinted);
        // Once the hint file is gone, the root argument is used. The candidate list is ignored
        // while that root holds a match.
        Assert.Equal(Path.Combine(folder, "B"), EmulatorLocator.FindInstallation(Path.Combine(folder, "B"), hinted, candidates).Root);
        // With no root or hint, the first candidate that exists wins, so the missing one is passed
        // over.
        Assert.Equal(Path.Combine(folder, "C"), EmulatorLocator.FindInstallation(null, null, candidates).Root);
        // A relative candidate is never accepted.
        Assert.Null(EmulatorLocator.FindInstallation(null, null, new[] { "relative" }));
    }

    [Fact]
    public void FindInstallationProbesNewestVersionAndSkipsAdbOnlyRoot()
    {
        Touch("A", StringTable.LoadText287());
        Touch("R", StringTable.LoadText275(), "9.5", StringTable.LoadText277());
        // 10.2 must win over 9.5. An ordinal string comparison would pick 9.5, so versions are
        // compared as numbers.
        var emulator = Touch("R", StringTable.LoadText275(), "10.2", StringTable.LoadText284());
        var adb = Touch("R", StringTable.LoadText275(), "10.2", StringTable.LoadText287());
        Touch("R", StringTable.LoadText283(), StringTable.LoadText277());

        // Root A holds only an adb file, so it is passed over in favour of R.
        var found = EmulatorLocator.FindInstallation(Path.Combine(folder, "A"), null, new[] { Path.Combine(folder, "R") });
        Assert.Equal(new EmulatorInstallation(Path.Combine(folder, "R"), null, emulator, adb), found);
        Assert.Equal(adb, EmulatorLocator.ResolveAdbPath(found, null, null));
    }

    [Fact]
    public void GetInstallRootStripsVersionAndLabelFolders()
    {
        Assert.Equal("/x/R", EmulatorLocator.GetInstallRoot("/x/R/" + StringTable.LoadText275() + "/10.2/e.exe"));
        Assert.Equal("/x/R", EmulatorLocator.GetInstallRoot("/x/R/" + StringTable.LoadText283() + "/e.exe"));
        // Only the two label folders are stripped. A version under any other folder stays in the
        // root.
        Assert.Equal("/x/R/other/9.5", EmulatorLocator.GetInstallRoot("/x/R/other/9.5/e.exe"));
        // Spaces, quotes and a trailing separator are trimmed. Relative or blank input gives null.
        Assert.Equal("/x/R", EmulatorLocator.NormalizePath(" \"/x/R/\" "));
        Assert.Null(EmulatorLocator.NormalizePath("x/R"));
        Assert.Null(EmulatorLocator.NormalizePath(" "));
    }

    [Fact]
    public void AdbHintMustShareTheInstallRoot()
    {
        var inRoot = Touch("R", StringTable.LoadText287());
        var elsewhere = Touch("S", StringTable.LoadText287());
        var installation = new EmulatorInstallation(Path.Combine(folder, "R"), null, null, "/known/adb");
        Assert.Equal(inRoot, EmulatorLocator.ResolveAdbPath(installation, inRoot, null));
        // An adb hint outside the installation root is ignored in favour of the installation's own
        // adb.
        Assert.Equal("/known/adb", EmulatorLocator.ResolveAdbPath(installation, elsewhere, null));
        Assert.Equal(elsewhere, EmulatorLocator.ResolveAdbPath(null, elsewhere, null));
        // With no installation, the third argument acts as the root, and a hint outside it gives
        // null.
        Assert.Null(EmulatorLocator.ResolveAdbPath(null, elsewhere, Path.Combine(folder, "R")));

        var rootAdb = Touch("R", StringTable.LoadText288());
        Assert.Equal(rootAdb, EmulatorLocator.FindAdbInRoot(installation));
        var subAdb = Touch("R", StringTable.LoadText280(), StringTable.LoadText288());
        // Once both exist, the copy in the subfolder wins over the one at the root.
        Assert.Equal(subAdb, EmulatorLocator.FindAdbInRoot(installation));
        Assert.Null(EmulatorLocator.FindAdbInRoot(null));
    }

    [Fact]
    public void BlockedNamesAndMissingPaths()
    {
        EmulatorLocator.EnsureNotBlocked(null);
        EmulatorLocator.EnsureNotBlocked(new EmulatorInstallation("/r", "/r/" + StringTable.LoadText297(), "/r/" + StringTable.LoadText284(), null));
        Assert.Throws<IOException>(() => EmulatorLocator.EnsureNotBlocked(new EmulatorInstallation("/r", "/r/" + StringTable.LoadText278(), null, null)));
        Assert.Throws<IOException>(() => EmulatorLocator.EnsureNotBlocked(new EmulatorInstallation("/r", null, "/r/" + StringTable.LoadText277(), null)));

        var values = new Dictionary<string, object>();
        EmulatorLocator.WriteInstallationPaths(values, new EmulatorInstallation("/r", null, "/r/e", null));
        Assert.Equal("/r", values[StringTable.LoadText289()]);
        // A null path is written as the LoadText114 value instead of being left out of the
        // dictionary.
        Assert.Equal(StringTable.LoadText114(), values[StringTable.LoadText290()]);
        Assert.Equal("/r/e", values[StringTable.LoadText291()]);
        Assert.Equal(StringTable.LoadText114(), values[StringTable.LoadText292()]);
    }
}
