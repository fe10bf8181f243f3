using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Licensing;
using Stubs;

// Exactly two arguments are required; any other count exits with code 2 before the licence client
// is built.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: Licensing.Example <install-folder> <licence-token>");
    return 2;
}

// The licence client talks to the stand-in server, which refuses every token.
var manager = new LicenseManager(new HttpClient(new LicenseServer()), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Licensing.Example", "license.dat"), "example-device-" + Environment.UserName);
// Each stage prints its result with the message and summary it left, because the next call may
// overwrite both.
Console.WriteLine("cache:  " + await manager.LoadFromCacheAsync() + " " + manager.Message + " [" + manager.DiagnosticSummary + "]");
Console.WriteLine("fetch:  " + await manager.FetchLicenseAsync(args[1]) + " " + manager.Message + " [" + manager.DiagnosticSummary + "]");
var licensed = await manager.VerifyAsync();
Console.WriteLine("verify: " + licensed + " " + manager.Message + " [" + manager.DiagnosticSummary + "]");
// The emulator and display steps run only behind a confirmed licence.
if (!licensed) return 1;

var installation = EmulatorLocator.FindInstallation(args[0], null, EmulatorLocator.EnumerateProgramFilesCandidates());
if (installation is null)
{
    Console.WriteLine("emulator: none found");
    return 1;
}
var values = new Dictionary<string, object>();
EmulatorLocator.WriteInstallationPaths(values, installation);
foreach (var (name, value) in values) Console.WriteLine("emulator: " + name + " = " + value);

var adb = EmulatorLocator.ResolveAdbPath(installation, null, args[0]);
if (adb is null)
{
    Console.WriteLine("display: no adb found");
    // A missing adb is not treated as a failure, so the exit code stays 0.
    return 0;
}
try
{
    await DisplayProbe.ApplyAndVerifyAsync(async command =>
    {
        // Output is read to the end before waiting for exit, so a full pipe cannot stall the
        // child.
        using var process = Process.Start(new ProcessStartInfo(adb, command) { RedirectStandardOutput = true, UseShellExecute = false })!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return output;
    });
    Console.WriteLine("display: reset and verified");
}
catch (Exception ex)
{
    Console.WriteLine("display: " + ex.Message);
}
return 0;
