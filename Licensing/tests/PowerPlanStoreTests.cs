using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using PowerPlanSnapshot;
using Xunit;

public sealed class PowerPlanStoreTests
{
    static readonly string[] Names = { "Present", "Other" };

    [Fact]
    public void CreateEntryRecordsAbsentDWordAndStringValues()
    {
        // An absent name must not call the value or kind readers, which throw here.
        Assert.Equal(new PowerPlanStore.RegistryEntry("p", "Missing", false, RegistryValueKind.DWord, null, null),
            PowerPlanStore.CreateEntry("p", "Missing", Names, _ => throw new InvalidOperationException(), _ => throw new InvalidOperationException()));
        // The name matches "Present" regardless of case, and the entry keeps the name as asked.
        Assert.Equal(new PowerPlanStore.RegistryEntry("p", "present", true, RegistryValueKind.DWord, 7, null),
            PowerPlanStore.CreateEntry("p", "present", Names, _ => 7, _ => RegistryValueKind.DWord));
        Assert.Equal(new PowerPlanStore.RegistryEntry("p", "Present", true, RegistryValueKind.String, null, "on"),
            PowerPlanStore.CreateEntry("p", "Present", Names, _ => "on", _ => RegistryValueKind.String));
        // A Binary value is refused with IOException.
        Assert.Throws<IOException>(() => PowerPlanStore.CreateEntry("p", "Present", Names, _ => new byte[1], _ => RegistryValueKind.Binary));
    }

    [Fact]
    public void UnsafeMemoryReinterpretsInPlace()
    {
        // On a little-endian machine the low half (1) comes first, so the two ints read back as 1,
        // 2.
        long value = 0x0000000200000001;
        Assert.Equal(new[] { 1, 2 }, UnsafeMemory.AsReadOnlySpan<long, int>(in value, 2).ToArray());
        Assert.Equal(2, UnsafeMemory.OffsetRef<long, int>(ref value, 1));
        // This writes only the low 32 bits, so the high 2 survives and the value becomes
        // 0x200000005.
        UnsafeMemory.ReinterpretRef<long, int>(ref value) = 5;
        Assert.Equal(0x0000000200000005, value);
    }

    [Fact]
    public async Task PowerCfgRunnerReportsExitCodeAndTimeout()
    {
        // Runs through sh, so this test needs a Unix-like shell.
        Assert.Equal("out\n", (await PowerCfgRunner.RunAsync("sh", "-c \"echo out\"", 10000, default)).OutputOrThrow());
        var failed = await PowerCfgRunner.RunAsync("sh", "-c \"echo bad >&2; exit 3\"", 10000, default);
        // On a non-zero exit, stderr becomes the exception message.
        Assert.Equal("bad\n", Assert.Throws<IOException>(() => failed.OutputOrThrow()).Message);
        // The 100 ms timeout ends the 5 s sleep with a cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PowerCfgRunner.RunAsync("sleep", "5", 100, default));
    }

    [Fact]
    public void PriorityIsAppliedOnlyToTheSameProcess()
    {
        using var self = Process.GetCurrentProcess();
        var entry = new PowerPlanStore.ProcessPriorityEntry(self.Id, self.StartTime.ToUniversalTime().Ticks, self.PriorityClass);
        ProcessPriorityApplier.Apply(entry, false, null);
        // One tick earlier stands for another process that reuses the same id.
        var restarted = entry with { StartedUtc = entry.StartedUtc - 1 };
        Assert.Throws<ArgumentException>(() => ProcessPriorityApplier.Apply(restarted, false, null));
        ProcessPriorityApplier.Apply(restarted, true, null);
        // A lookup that throws ArgumentException fails the call unless the flag is true.
        Assert.Throws<ArgumentException>(() => ProcessPriorityApplier.Apply(entry, false, _ => throw new ArgumentException("gone")));
        ProcessPriorityApplier.Apply(entry, true, _ => throw new ArgumentException("gone"));
    }
}
