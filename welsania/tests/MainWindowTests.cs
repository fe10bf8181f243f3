using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public sealed class MainWindowTests
{
    [Fact]
    public void ParseCommandSplitsProgramFromArguments()
    {
        // Spaces between and after the parts are trimmed.
        Assert.Equal(new[] { @"C:\Program Files\App\un.exe", "/S /x" }, MainWindow.ParseCommand("\"C:\\Program Files\\App\\un.exe\"  /S /x "));
        // An unquoted path with spaces is split after ".exe", in any case.
        Assert.Equal(new[] { @"C:\Program Files\App\un.EXE", "/S" }, MainWindow.ParseCommand(@" C:\Program Files\App\un.EXE /S"));
        // A quote that is never closed is a format error.
        Assert.Throws<FormatException>(() => MainWindow.ParseCommand("\"C:\\App\\un.exe /S"));
        // Only .exe programs are accepted.
        Assert.Throws<FormatException>(() => MainWindow.ParseCommand(@"C:\App\un.bat /S"));
    }

    [Fact]
    public void IsEmulatorPathNeedsWholeFolderNames()
    {
        // Both slash kinds count as separators.
        Assert.True(MainWindow.IsEmulatorPath("D:/TxGameAssistant/ui/a.exe"));
        // Folder names match in any case.
        Assert.True(MainWindow.IsEmulatorPath(@"C:\Program Files\tencent\gameloop\a.exe"));
        // A folder that only starts with the name does not count.
        Assert.False(MainWindow.IsEmulatorPath(@"C:\TxGameAssistantOld\a.exe"));
        Assert.False(MainWindow.IsEmulatorPath(null));
    }

    [Fact]
    public void FindInstallsReadsMatchingUninstallEntries()
    {
        string marker = Guid.NewGuid().ToString("N");
        using (RegistryKey uninstall = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
        {
            // Only a MobileGamePC key this test created is deleted afterwards.
            bool hadMobile = uninstall.GetSubKeyNames().Contains("MobileGamePC");
            try
            {
                Write(uninstall, marker + "a", "My GameLoop 7", "\"/opt/" + marker + "/a.exe\" /S");
                // This path differs only in case, so it must merge with "a" into one install.
                Write(uninstall, marker + "b", "My GameLoop 7", "\"/opt/" + marker + "/A.exe\" /S");
                Write(uninstall, marker + "c", "GameLoop without command", null);
                Write(uninstall, marker + "d", "Other program", "/opt/" + marker + "/d.exe");
                // MobileGamePC has no DisplayName and is reported as "GameLoop".
                using (RegistryKey key = uninstall.CreateSubKey("MobileGamePC")) { key.SetValue("UninstallString", "/opt/" + marker + "/m.exe"); }

                // Filtering on the marker keeps real installs on the machine out of the result.
                var found = MainWindow.FindInstalls().Where(i => i.Command.Contains(marker)).OrderBy(i => i.Name).ToList();
                Assert.Equal(new[] { "GameLoop", "My GameLoop 7" }, found.Select(i => i.Name));
                Assert.Equal("/opt/" + marker + "/m.exe", found[0].Command);
            }
            finally
            {
                // Passing false makes a key that was never created no error.
                foreach (string name in new[] { "a", "b", "c", "d" }) uninstall.DeleteSubKeyTree(marker + name, false);
                if (!hadMobile) uninstall.DeleteSubKeyTree("MobileGamePC", false);
            }
        }
    }

    static void Write(RegistryKey uninstall, string name, string display, string command)
    {
        using (RegistryKey key = uninstall.CreateSubKey(name))
        {
            key.SetValue("DisplayName", display);
            if (command != null) key.SetValue("UninstallString", command);
        }
    }
}
