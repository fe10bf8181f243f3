namespace Licensing
{
    /// <summary>
    /// An emulator installation as FindInstallation reports it; any path but Root may be null.
    /// </summary>
    internal sealed record EmulatorInstallation(string Root, string Launcher, string Emulator, string Adb);
}
