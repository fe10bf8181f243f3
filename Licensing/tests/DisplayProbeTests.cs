using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using App.Strings;
using Licensing;
using Xunit;

public sealed class DisplayProbeTests
{
    /// <summary>
    /// Scoped and SystemDefault differ only in their leading text. Each builds one output line for
    /// a key and scope.
    /// </summary>
    static string Scoped(string key, string scope) => StringTable.LoadText068() + key + StringTable.LoadText069() + scope + StringTable.LoadText070();
    static string SystemDefault(string key, string scope) => StringTable.LoadText071() + key + StringTable.LoadText069() + scope + StringTable.LoadText070();

    /// <summary>
    /// A device whose size and density carry an override line until both reset commands run, when
    /// resets is true.
    /// </summary>
    sealed class Device(bool resets, Func<string, string> restore = null)
    {
        internal readonly List<string> Commands = new();
        bool sizeReset, densityReset;
        /// <summary>
        /// The device starts with one scoped line plus one system-default line, so an override is
        /// in place.
        /// </summary>
        internal string SizeOutput = Scoped(StringTable.GetText1108(), StringTable.GetText1109()) + "\n" + SystemDefault(StringTable.GetText1108(), StringTable.GetText1109()) + "\n";

        internal Task<string> InvokeAdb(string command)
        {
            Commands.Add(command);
            if (command == StringTable.GetText1107()) return Task.FromResult(sizeReset ? Scoped(StringTable.GetText1108(), StringTable.GetText1109()) : SizeOutput);
            if (command == StringTable.GetText1110()) return Task.FromResult(Scoped(StringTable.GetText1111(), StringTable.GetText1112()) + (densityReset ? "" : "\n" + SystemDefault(StringTable.GetText1111(), StringTable.GetText1112())));
            // When resets is false, the reset commands are recorded but the override line stays,
            // so verification cannot pass.
            if (command == StringTable.GetText1113()) sizeReset = resets;
            else if (command == StringTable.GetText1114()) densityReset = resets;
            else return Task.FromResult(restore?.Invoke(command) ?? "");
            return Task.FromResult("");
        }
    }

    [Fact]
    public async Task ResetThatVerifiesRunsNoRestore()
    {
        var device = new Device(true);
        await DisplayProbe.ApplyAndVerifyAsync(device.InvokeAdb);
        // Read size, read density, reset both, then read both again. No restore command follows a
        // verify that passes.
        Assert.Equal(new[] { StringTable.GetText1107(), StringTable.GetText1110(), StringTable.GetText1113(), StringTable.GetText1114(), StringTable.GetText1107(), StringTable.GetText1110() }, device.Commands);
    }

    [Fact]
    public async Task OutputNeedsExactlyOneScopedLine()
    {
        var device = new Device(true);
        // Two scoped lines must make the read throw, not pick one.
        device.SizeOutput += Scoped(StringTable.GetText1108(), StringTable.GetText1109());
        await Assert.ThrowsAsync<InvalidDataException>(() => DisplayProbe.ReadDisplayAsync(device.InvokeAdb));
        device.SizeOutput = "other\n" + Scoped(StringTable.GetText1108(), StringTable.GetText1109());
        device.Commands.Clear();
        await Assert.ThrowsAsync<InvalidDataException>(() => DisplayProbe.ApplyAndVerifyAsync(device.InvokeAdb));
        // Malformed size output stops ApplyAndVerifyAsync after its first query, so no reset is
        // ever sent.
        Assert.Single(device.Commands);
    }

    [Fact]
    public async Task FailedVerifyRestoresSnapshot()
    {
        var device = new Device(false);
        var snapshot = await DisplayProbe.ReadDisplayAsync(device.InvokeAdb);
        var error = await Assert.ThrowsAsync<IOException>(() => DisplayProbe.ApplyAndVerifyAsync(device.InvokeAdb));
        Assert.Equal(StringTable.GetText1120() + StringTable.GetText1115(), error.Message);
        // Each restore command is its prefix followed by the value read into the snapshot.
        Assert.Contains(StringTable.GetText1116() + snapshot.Size, device.Commands);
        Assert.Contains(StringTable.GetText1117() + snapshot.Density, device.Commands);
    }

    [Fact]
    public async Task FailedRestoreCollectsEveryMessage()
    {
        // Every restore command throws here. The error must still name both failures and keep an
        // IOException as the inner exception.
        var device = new Device(false, command => throw new IOException("refused " + command));
        var error = await Assert.ThrowsAsync<IOException>(() => DisplayProbe.ApplyAndVerifyAsync(device.InvokeAdb));
        Assert.StartsWith(StringTable.GetText1119() + StringTable.GetText1115() + StringTable.LoadText167(), error.Message);
        Assert.Contains("refused " + StringTable.GetText1116(), error.Message);
        Assert.Contains("refused " + StringTable.GetText1117(), error.Message);
        Assert.IsType<IOException>(error.InnerException);
    }
}
