/*
 * Captures a small set of tracked per-user registry values, the active power scheme reported by
 * PowerCfgRunner, and per-process priority classes into a PowerSnapshot, then applies a planned
 * snapshot or restores a saved one. ApplyPlan reads the live state, persists a baseline JSON file
 * (merged with any earlier file), writes a plan built from the live state and re-reads it to
 * verify. RestoreFromFile loads that file and reapplies it, rolling back to the pre-restore state
 * if verification fails. Every snapshot that is read, written, loaded or merged passes
 * ValidateSnapshot, so all paths share one shape: one registry entry per tracked value, a GUID
 * scheme and unique process entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using App.Strings;
using Licensing;

namespace PowerPlanSnapshot
{
    internal static class PowerPlanStore
    {
        /// <summary>
        /// The registry values the store reads, writes and validates, as (key path under
        /// HKEY_CURRENT_USER, value name) pairs; ValidateSnapshot requires exactly one entry per
        /// pair, so changing this list invalidates previously saved files.
        /// </summary>
        private static readonly (string, string)[] TrackedValues =
        {
            (StringTable.GetText1073(), StringTable.GetText1074()),
            (StringTable.GetText1073(), StringTable.GetText1075()),
            (StringTable.GetText1076(), StringTable.GetText1077())
        };

        /// <summary>
        /// Builds an entry from an open key through callbacks, so it can be driven without a real
        /// registry; readValue and getKind are only called once the name is known to be present.
        /// </summary>
        internal static RegistryEntry CreateEntry(string path, string name, IEnumerable<string> valueNames, Func<string, object?> readValue, Func<string, RegistryValueKind> getKind)
        {
            if (!Enumerable.Contains(valueNames, name, StringComparer.OrdinalIgnoreCase))
            {
                // An absent value is recorded as not existing with DWord kind and no data, the
                // only shape ValidateSnapshot accepts for a missing value, and RestoreState later
                // deletes it.
                return new RegistryEntry(path, name, false, RegistryValueKind.DWord, default, default);
            }

            RegistryValueKind kind = getKind(name);
            // Only DWord and String values can be saved and restored; any other kind aborts the
            // capture instead of being stored lossily.
            if (kind != RegistryValueKind.DWord && kind != RegistryValueKind.String)
            {
                throw new IOException(StringTable.CachedString1050() + name + StringTable.CachedString1051());
            }

            object? val = readValue(name);
            // Number is set only when the read value is a boxed int and Text only when it is a
            // string, so a DWord gives (n, null) and a String gives (null, text).
            return new RegistryEntry(
                path,
                name,
                true,
                kind,
                val is int i ? i : null,
                val as string
            );
        }

        private static PowerSnapshot CaptureSnapshot()
        {
            List<RegistryEntry> entries = new List<RegistryEntry>();

            foreach ((string path, string name) in TrackedValues)
            {
                // OpenSubKey opens the key read-only and yields null when it is absent; the empty
                // name list then makes CreateEntry return early, so the null-forgiving lambdas are
                // never invoked.
                RegistryKey? registryKey = Registry.CurrentUser.OpenSubKey(path);

                try
                {
                    entries.Add(
                        CreateEntry(
                            path,
                            name,
                            registryKey?.GetValueNames() ?? Array.Empty<string>(),
                            valueName => registryKey!.GetValue(valueName),
                            valueName => registryKey!.GetValueKind(valueName)
                        )
                    );
                }
                finally
                {
                    registryKey?.Dispose();
                }
            }

            // Blocks on the async run and takes the first regex match in the command output as the
            // active scheme identifier; OutputOrThrow surfaces a failed run as an exception.
            Match match = Regex.Match(
                PowerCfgRunner.RunAsync(StringTable.CachedString1052(), StringTable.CachedString1053(), 10000, default).GetAwaiter().GetResult().OutputOrThrow(),
                StringTable.CachedString1054()
            );

            if (!match.Success)
            {
                throw new IOException(StringTable.CachedString1055());
            }

            return new PowerSnapshot(entries, match.Value, ProcessPriorityApplier.Capture());
        }

        internal static void ApplyPlan(string path, bool forceOn, bool useWarp, string powerMode, string priority)
        {
            ApplyPlanWithCallbacks(
                path,
                forceOn,
                useWarp,
                powerMode,
                priority,
                CaptureSnapshot,
                WriteSnapshot,
                RestoreState
            );
        }

        /// <summary>
        /// Derives the plan from a baseline: every tracked value becomes an existing DWord, the
        /// scheme is picked from powerMode, and each baseline process keeps its identity but gets
        /// the requested priority class.
        /// </summary>
        internal static PowerSnapshot BuildSnapshot(PowerSnapshot baseline, bool forceOn, bool useWarp, string powerMode, string priority)
        {
            ValidateSnapshot(baseline);
            // Any priority text other than the two recognised strings falls back to Normal.
            ProcessPriorityClass processPriorityClass = priority == StringTable.CachedString607()
                ? ProcessPriorityClass.High
                : priority == StringTable.CachedString605()
                ? ProcessPriorityClass.BelowNormal
                : ProcessPriorityClass.Normal;

            // The value whose name matches GetText1077 is inverted from useWarp, the rest follow
            // forceOn; for example forceOn true and useWarp true gives 1, 1 and 0.
            List<RegistryEntry> registry = Enumerable.ToList(
                from value in TrackedValues
                select new RegistryEntry(value.Item1, value.Item2, true, RegistryValueKind.DWord, (value.Item2 == StringTable.GetText1077() ? !useWarp : forceOn) ? 1 : 0, null)
            );

            string powerScheme = powerMode == StringTable.CachedString607() ? StringTable.CachedString1057() : StringTable.CachedString1056();
            List<ProcessPriorityEntry> priorities = Enumerable.ToList(
                Enumerable.Select(
                    baseline.Priorities,
                    (ProcessPriorityEntry prio) => prio with { Priority = processPriorityClass }
                )
            );

            return new PowerSnapshot(registry, powerScheme, priorities);
        }

        /// <summary>
        /// Throws unless actual matches target: registry entries compared by record equality after
        /// sorting by name, scheme compared ignoring case, and each target process's priority
        /// checked.
        /// </summary>
        internal static void VerifyRestore(PowerSnapshot target, PowerSnapshot actual, bool expected)
        {
            ValidateSnapshot(target);
            ValidateSnapshot(actual);

            if (!Enumerable.SequenceEqual(
                    Enumerable.OrderBy(target.Registry, (RegistryEntry registry) => registry.Name),
                    Enumerable.OrderBy(actual.Registry, (RegistryEntry registry) => registry.Name)
                )
                || !string.Equals(target.PowerScheme, actual.PowerScheme, StringComparison.OrdinalIgnoreCase)
                || Enumerable.Any(
                    target.Priorities,
                    (ProcessPriorityEntry priority) =>
                    {
                        ProcessPriorityEntry? found = Enumerable.FirstOrDefault(actual.Priorities, (ProcessPriorityEntry candidate) => candidate.Pid == priority.Pid && candidate.StartedUtc == priority.StartedUtc);
                        // A target process missing from actual (matched by Pid and StartedUtc)
                        // counts as a mismatch only when expected is true; restores pass false so
                        // processes that exited since capture are tolerated.
                        return found is null ? expected : found.Priority != priority.Priority;
                    }
                ))
            {
                throw new IOException(StringTable.CachedString1058());
            }
        }

        /// <summary>
        /// Wires the plan into RunWithBaseline: the write step builds, writes and verifies the plan
        /// from the freshly read state, and the restore step reapplies that same state and verifies
        /// it.
        /// </summary>
        internal static void ApplyPlanWithCallbacks(string path, bool forceOn, bool useWarp, string powerMode, string priority, Func<PowerSnapshot> read, Action<PowerSnapshot> write, Action<PowerSnapshot> restore)
        {
            RunWithBaseline(path, read, delegate (PowerSnapshot previous)
            {
                PowerSnapshot plan = BuildSnapshot(previous, forceOn, useWarp, powerMode, priority);
                write(plan);
                VerifyRestore(plan, read(), expected: true);
            }, delegate (PowerSnapshot previousState)
            {
                restore(previousState);
                VerifyRestore(previousState, read(), expected: false);
            });
        }

        /// <summary>
        /// Keeps target's registry and scheme and all its process entries, then appends current
        /// processes whose (Pid, StartedUtc) pair target lacks; e.g. target {(10,a)} and current
        /// {(10,a),(20,b)} yields (10,a) from target plus (20,b).
        /// </summary>
        internal static PowerSnapshot MergeSnapshots(PowerSnapshot target, PowerSnapshot current)
        {
            ValidateSnapshot(target);
            ValidateSnapshot(current);
            HashSet<(int, long)> exemptions = Enumerable.ToHashSet(
                Enumerable.Select(
                    target.Priorities,
                    (ProcessPriorityEntry priority) => (priority.Pid, priority.StartedUtc)
                )
            );

            PowerSnapshot result = target with
            {
                Priorities = Enumerable.ToList(
                    Enumerable.Concat(
                        target.Priorities,
                        Enumerable.Where(current.Priorities, (ProcessPriorityEntry priority) => !exemptions.Contains((priority.Pid, priority.StartedUtc)))
                    )
                )
            };
            // The merged list can exceed the 1024-entry limit, in which case validation throws
            // here before anything is persisted.
            ValidateSnapshot(result);
            return result;
        }

        /// <summary>
        /// Ordering matters: the baseline is written to path before write runs, so the file holds
        /// the pre-change state even if applying fails midway.
        /// </summary>
        internal static void RunWithBaseline(string path, Func<PowerSnapshot> read, Action<PowerSnapshot> write, Action<PowerSnapshot> restore, Action<string, string>? persistBaseline = null)
        {
            PowerSnapshot current = read();
            ValidateSnapshot(current);
            // An existing file wins over the live state, so repeated applies keep the earliest
            // saved values instead of overwriting them with already-planned ones.
            PowerSnapshot baseline = File.Exists(path) ? MergeSnapshots(LoadSnapshot(path), current) : current;

            (persistBaseline ?? FileWriter.Write).Invoke(path, JsonSerializer.Serialize(baseline, new JsonSerializerOptions
            {
                WriteIndented = true
            }));

            try
            {
                write(current);
            }
            catch (Exception ex)
            {
                try
                {
                    // Rolls back to the state read at the start; if that also fails, both messages
                    // and the baseline path are combined so the saved file can be used manually.
                    restore(current);
                }
                catch (Exception ex2)
                {
                    throw new IOException(ex.Message + StringTable.GetText1059() + ex2.Message + StringTable.GetText1060() + path, ex);
                }

                throw new IOException(ex.Message + StringTable.GetText1061(), ex);
            }
        }

        /// <summary>
        /// Writes registry values as DWords using Number, which BuildSnapshot always sets, then
        /// switches the scheme and applies each process priority, stopping at the first exception.
        /// </summary>
        private static void WriteSnapshot(PowerSnapshot state)
        {
            ValidateSnapshot(state);

            foreach (RegistryEntry item in state.Registry)
            {
                using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(item.Path, true);
                registryKey.SetValue(item.Name, item.Number!.Value, RegistryValueKind.DWord);
            }

            PowerCfgRunner.RunAsync(StringTable.CachedString1052(), StringTable.GetText1062() + state.PowerScheme, 10000, default).GetAwaiter().GetResult().OutputOrThrow();

            foreach (ProcessPriorityEntry priority in state.Priorities)
            {
                ProcessPriorityApplier.Apply(priority, false, null);
            }
        }

        private static PowerSnapshot LoadSnapshot(string path)
        {
            // Files over 1 MiB (1048576 bytes) are rejected before being read into memory.
            if (new FileInfo(path).Length > 1048576)
            {
                throw new InvalidDataException(StringTable.GetText1063());
            }

            try
            {
                // A JSON null literal deserializes to null and is rejected; missing required
                // properties raise JsonException, which is rewrapped below as
                // InvalidDataException.
                PowerSnapshot state = JsonSerializer.Deserialize<PowerSnapshot>(File.ReadAllText(path))
                           ?? throw new InvalidDataException(StringTable.GetText1064());
                ValidateSnapshot(state);
                return state;
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException(StringTable.GetText1065(), ex);
            }
        }

        internal static void ValidateSnapshot(PowerSnapshot state)
        {
            if (state.Registry == null || state.Priorities == null || !Guid.TryParseExact(state.PowerScheme, StringTable.GetText1066(), out _))
            {
                throw new InvalidDataException(StringTable.GetText1067());
            }

            // Count equal to the tracked list, every pair present in it, and as many distinct
            // pairs as tracked values together mean exactly one entry for each tracked value.
            if (state.Registry.Count != TrackedValues.Length
                || Enumerable.Any(
                    state.Registry,
                    (RegistryEntry registry) => registry == null || !Enumerable.Contains(TrackedValues, (registry.Path, registry.Name))
                )
                || Enumerable.Count(
                    Enumerable.Distinct(
                        Enumerable.Select(
                            state.Registry,
                            (RegistryEntry registry) => (registry.Path, registry.Name)
                        )
                    )
                ) != TrackedValues.Length)
            {
                throw new InvalidDataException(StringTable.GetText1068());
            }

            foreach (RegistryEntry entry in state.Registry)
            {
                // Existing entries must be a DWord with only Number or a String of at most 16384
                // characters with only Text; absent entries must be DWord with neither set.
                bool valid = entry.Exists
                    ? (entry.Kind == RegistryValueKind.DWord && entry.Number.HasValue && entry.Text == null)
                      || (entry.Kind == RegistryValueKind.String && entry.Text != null && entry.Text.Length <= 16384 && !entry.Number.HasValue)
                    : entry.Kind == RegistryValueKind.DWord && !entry.Number.HasValue && entry.Text == null;

                if (!valid)
                {
                    throw new InvalidDataException(StringTable.GetText1069() + entry.Name);
                }
            }

            // At most 1024 processes, each with positive Pid, StartedUtc in (0,
            // DateTime.MaxValue.Ticks], a defined priority class, and no repeated (Pid,
            // StartedUtc) pair.
            if (state.Priorities.Count > 1024
                || Enumerable.Any(
                    state.Priorities,
                    (ProcessPriorityEntry priority) => priority == null || priority.Pid <= 0 || priority.StartedUtc <= 0
                                                     || priority.StartedUtc > DateTime.MaxValue.Ticks
                                                     || !Enum.IsDefined(priority.Priority)
                )
                || Enumerable.Count(
                    Enumerable.Distinct(
                        Enumerable.Select(
                            state.Priorities,
                            (ProcessPriorityEntry priority) => (priority.Pid, priority.StartedUtc)
                        )
                    )
                ) != state.Priorities.Count)
            {
                throw new InvalidDataException(StringTable.GetText1070());
            }
        }

        internal static void RestoreFromFile(string path)
        {
            RestoreSnapshot(LoadSnapshot(path), CaptureSnapshot, RestoreState);
        }

        /// <summary>
        /// Captures the current state first so a failed or unverified restore can be undone; the
        /// rollback is verified too, and both errors are reported if it fails.
        /// </summary>
        internal static void RestoreSnapshot(PowerSnapshot target, Func<PowerSnapshot> read, Action<PowerSnapshot> restore)
        {
            ValidateSnapshot(target);
            PowerSnapshot before = read();
            ValidateSnapshot(before);

            try
            {
                restore(target);
                VerifyRestore(target, read(), expected: false);
            }
            catch (Exception ex)
            {
                try
                {
                    restore(before);
                    VerifyRestore(before, read(), expected: false);
                }
                catch (Exception ex2)
                {
                    throw new IOException(StringTable.GetText1071() + ex.Message + StringTable.LoadText167() + ex2.Message, ex);
                }

                throw new IOException(StringTable.GetText1072() + ex.Message, ex);
            }
        }

        /// <summary>
        /// Best-effort restore: each registry value, the scheme switch and each process priority is
        /// attempted separately, failures are collected, and one IOException listing them is thrown
        /// at the end.
        /// </summary>
        private static void RestoreState(PowerSnapshot state)
        {
            ValidateSnapshot(state);
            List<string> failures = new List<string>();

            foreach (RegistryEntry item in state.Registry)
            {
                try
                {
                    using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(item.Path, true);
                    if (!item.Exists)
                    {
                        // Passing false makes deleting an already absent value a no-op instead of
                        // an error.
                        registryKey.DeleteValue(item.Name, false);
                    }
                    else if (item.Kind == RegistryValueKind.DWord && item.Number.HasValue)
                    {
                        registryKey.SetValue(item.Name, item.Number.Value, RegistryValueKind.DWord);
                    }
                    else
                    {
                        if (item.Kind != RegistryValueKind.String || item.Text == null)
                        {
                            throw new InvalidDataException(StringTable.GetText1069() + item.Name);
                        }

                        registryKey.SetValue(item.Name, item.Text, RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    failures.Add(ex.Message);
                }
            }

            try
            {
                PowerCfgRunner.RunAsync(StringTable.CachedString1052(), StringTable.GetText1062() + state.PowerScheme, 10000, default).GetAwaiter().GetResult().OutputOrThrow();
            }
            catch (Exception ex2)
            {
                failures.Add(ex2.Message);
            }

            foreach (ProcessPriorityEntry priority in state.Priorities)
            {
                try
                {
                    ProcessPriorityApplier.Apply(priority, true, null);
                }
                catch (ArgumentException)
                {
                }
                catch (Exception ex3)
                {
                    failures.Add(ex3.Message);
                }
            }

            if (failures.Count > 0)
            {
                throw new IOException(string.Join(StringTable.LoadText109(), failures));
            }
        }

        /// <summary>
        /// A saved registry value; JsonRequired on each property makes deserialization fail when
        /// any is missing, and record equality over all six properties drives the comparison in
        /// VerifyRestore.
        /// </summary>
        internal sealed record RegistryEntry(
            [property: JsonRequired] string Path,
            [property: JsonRequired] string Name,
            [property: JsonRequired] bool Exists,
            [property: JsonRequired] RegistryValueKind Kind,
            [property: JsonRequired] int? Number,
            [property: JsonRequired] string? Text);

        /// <summary>
        /// Pid and StartedUtc are always matched together, so a reused Pid with a different
        /// StartedUtc is treated as another process.
        /// </summary>
        internal sealed record ProcessPriorityEntry(
            [property: JsonRequired] int Pid,
            [property: JsonRequired] long StartedUtc,
            [property: JsonRequired] ProcessPriorityClass Priority);

        /// <summary>
        /// The full state that is captured, planned, persisted as indented JSON and restored.
        /// </summary>
        internal sealed record PowerSnapshot(
            [property: JsonRequired] List<RegistryEntry> Registry,
            [property: JsonRequired] string PowerScheme,
            [property: JsonRequired] List<ProcessPriorityEntry> Priorities);
    }
}
