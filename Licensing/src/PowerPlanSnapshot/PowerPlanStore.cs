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
    /// <summary>
    /// Saves, applies and restores the tracked current-user registry values, the active power
    /// scheme and process priorities as one snapshot, and checks each change by reading the state
    /// back.
    /// </summary>
    internal static class PowerPlanStore
    {
        private static readonly ValueTuple<string, string>[] TrackedValues = new ValueTuple<string, string>[]
        {
            ValueTuple.Create<string, string>(StringTable.GetText1073(), StringTable.GetText1074()),
            ValueTuple.Create<string, string>(StringTable.GetText1073(), StringTable.GetText1075()),
            ValueTuple.Create<string, string>(StringTable.GetText1076(), StringTable.GetText1077())
        };

        internal static RegistryEntry CreateEntry(string path, string name, IEnumerable<string> valueNames, Func<string, object?> readValue, Func<string, RegistryValueKind> getKind)
        {
            if (!Enumerable.Contains<string>(valueNames, name, StringComparer.OrdinalIgnoreCase))
            {
                // Absent values are recorded as DWord with neither number nor text, the only shape
                // ValidateSnapshot accepts when Exists is false.
                return new RegistryEntry(path, name, false, RegistryValueKind.DWord, default, default);
            }

            RegistryValueKind kind = getKind(name);
            // Only DWord and string values can be saved and restored; any other kind aborts the
            // capture.
            if (kind != RegistryValueKind.DWord && kind != RegistryValueKind.String)
            {
                throw new IOException(StringTable.CachedString1050() + name + StringTable.CachedString1051());
            }

            object? val = readValue(name);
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
            List<RegistryEntry> list = new List<RegistryEntry>();
            (string, string)[] array = TrackedValues;

            for (int i = 0; i < array.Length; i++)
            {
                (string path, string name) = array[i];
                // A missing key yields an empty name list, so its values are recorded as absent
                // and the read callbacks, which assume an open key, are never called.
                RegistryKey? registryKey = Registry.CurrentUser.OpenSubKey(path);

                try
                {
                    list.Add(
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

            Match match = Regex.Match(
                PowerCfgRunner.RunAsync(StringTable.CachedString1052(), StringTable.CachedString1053(), 10000, default).GetAwaiter().GetResult().OutputOrThrow(),
                StringTable.CachedString1054()
            );

            if (!match.Success)
            {
                throw new IOException(StringTable.CachedString1055());
            }

            return new PowerSnapshot(list, match.Value, ProcessPriorityApplier.Capture());
        }

        internal static void ApplyPlan(string path, bool forceOn, bool useWarp, string chillMaxFps, string priority)
        {
            ApplyPlanWithCallbacks(
                path,
                forceOn,
                useWarp,
                chillMaxFps,
                priority,
                CaptureSnapshot,
                WriteSnapshot,
                RestoreState
            );
        }

        internal static PowerSnapshot BuildSnapshot(PowerSnapshot under, bool forceOn, bool useWarp, string chillMaxFps, string priority)
        {
            ValidateSnapshot(under);
            // Anything other than the two recognised strings gives Normal priority.
            ProcessPriorityClass processPriorityClass = priority == StringTable.CachedString607()
                ? ProcessPriorityClass.High
                : priority == StringTable.CachedString605()
                ? ProcessPriorityClass.BelowNormal
                : ProcessPriorityClass.Normal;

            // The value named by GetText1077 gets the inverse of useWarp and the others get
            // forceOn, stored as DWord 1 or 0. For example, forceOn true and useWarp true give 1,
            // 1, 0.
            List<RegistryEntry> registry = Enumerable.ToList(
                from value in TrackedValues
                select new RegistryEntry(value.Item1, value.Item2, true, RegistryValueKind.DWord, (value.Item2 == StringTable.GetText1077() ? !useWarp : forceOn) ? 1 : 0, null)
            );

            string powerScheme = chillMaxFps == StringTable.CachedString607() ? StringTable.CachedString1057() : StringTable.CachedString1056();
            // Every process in the baseline gets the same priority class.
            List<ProcessPriorityEntry> priorities = Enumerable.ToList(
                Enumerable.Select(
                    under.Priorities,
                    (ProcessPriorityEntry prio) => prio with { Priority = processPriorityClass }
                )
            );

            return new PowerSnapshot(registry, powerScheme, priorities);
        }

        internal static void VerifyRestore(PowerSnapshot under, PowerSnapshot priorities, bool expected)
        {
            ValidateSnapshot(under);
            ValidateSnapshot(priorities);

            // Registry entries are compared as whole records, sorted by name, so kind, number,
            // text and the exists flag must all match. The power scheme is compared ignoring case.
            if (!Enumerable.SequenceEqual(
                    Enumerable.OrderBy(under.Registry, (RegistryEntry registry) => registry.Name),
                    Enumerable.OrderBy(priorities.Registry, (RegistryEntry registry) => registry.Name)
                )
                || !string.Equals(under.PowerScheme, priorities.PowerScheme, StringComparison.OrdinalIgnoreCase)
                || Enumerable.Any(
                    under.Priorities,
                    (ProcessPriorityEntry priority) =>
                    {
                        ProcessPriorityEntry? target = Enumerable.FirstOrDefault(priorities.Priorities, (ProcessPriorityEntry priority2) => priority2.Pid == priority.Pid && priority2.StartedUtc == priority.StartedUtc);
                        // A process missing from the live state fails the check only when expected
                        // is true. After a restore, processes that have exited are ignored.
                        return target is null ? expected : target.Priority != priority.Priority;
                    }
                ))
            {
                throw new IOException(StringTable.CachedString1058());
            }
        }

        internal static void ApplyPlanWithCallbacks(string path, bool forceOn, bool useWarp, string chillMaxFps, string priority, Func<PowerSnapshot> read, Action<PowerSnapshot> write, Action<PowerSnapshot> restore)
        {
            RunWithBaseline(path, read, delegate (PowerSnapshot previous)
            {
                PowerSnapshot value = BuildSnapshot(previous, forceOn, useWarp, chillMaxFps, priority);
                write(value);
                // Every process the plan names must still be found with its new priority. A
                // process that exits between capture and check makes the apply fail and roll back.
                VerifyRestore(value, read(), expected: true);
            }, delegate (PowerSnapshot previousState)
            {
                restore(previousState);
                VerifyRestore(previousState, read(), expected: false);
            });
        }

        internal static PowerSnapshot MergeSnapshots(PowerSnapshot target, PowerSnapshot current)
        {
            ValidateSnapshot(target);
            ValidateSnapshot(current);
            // Processes are matched on PID plus start time, so a reused PID belonging to a new
            // process counts as a different process.
            HashSet<(int, long)> exemptions = Enumerable.ToHashSet(
                Enumerable.Select(
                    target.Priorities,
                    (ProcessPriorityEntry priority) => (priority.Pid, priority.StartedUtc)
                )
            );

            // Registry values and the power scheme come only from the saved baseline. From the
            // live state, only processes the baseline lacks are added, so a saved priority is
            // never replaced by the current one.
            PowerSnapshot result = target with
            {
                Priorities = Enumerable.ToList(
                    Enumerable.Concat(
                        target.Priorities,
                        Enumerable.Where(current.Priorities, (ProcessPriorityEntry priority) => !exemptions.Contains((priority.Pid, priority.StartedUtc)))
                    )
                )
            };
            // Merging can push the list past the 1024-process cap; this then throws before the
            // baseline is written or anything is applied.
            ValidateSnapshot(result);
            return result;
        }

        internal static void RunWithBaseline(string path, Func<PowerSnapshot> read, Action<PowerSnapshot> write, Action<PowerSnapshot> restore, Action<string, string>? persistBaseline = null)
        {
            PowerSnapshot current = read();
            ValidateSnapshot(current);
            // An existing baseline file is merged with the live state rather than replaced.
            // Applying the profile twice therefore keeps the settings saved before the first apply
            // instead of saving the profile's own values as the baseline.
            PowerSnapshot value = File.Exists(path) ? MergeSnapshots(LoadSnapshot(path), current) : current;

            (persistBaseline ?? new Action<string, string>(FileWriter.Write)).Invoke(path, JsonSerializer.Serialize(value, new JsonSerializerOptions
            {
                WriteIndented = true
            }));

            // The baseline is already on disk at this point, so the saved state survives if
            // applying fails part way.
            try
            {
                // The callback gets the live state both as the base for the plan and, on failure,
                // as the state to restore.
                write(current);
            }
            catch (Exception ex)
            {
                try
                {
                    restore(current);
                }
                catch (Exception ex2)
                {
                    // When rollback also fails, the baseline path goes into the message so the
                    // saved state can still be restored from the file.
                    throw new IOException(ex.Message + StringTable.GetText1059() + ex2.Message + StringTable.GetText1060() + path, ex);
                }

                throw new IOException(ex.Message + StringTable.GetText1061(), ex);
            }
        }

        private static void WriteSnapshot(PowerSnapshot state)
        {
            ValidateSnapshot(state);

            foreach (RegistryEntry item in state.Registry)
            {
                using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(item.Path, true);
                // Expects every entry to carry a number, as entries from BuildSnapshot do. Saved
                // baselines with string or absent values go through RestoreState instead.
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
            // Files over 1 MiB (1048576 bytes) are refused before being read.
            if (new FileInfo(path).Length > 1048576)
            {
                throw new InvalidDataException(StringTable.GetText1063());
            }

            try
            {
                // A JSON null document is refused. Missing required properties raise
                // JsonException, which is rethrown as InvalidDataException.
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

            // The registry list must hold exactly the tracked path and name pairs, each once: the
            // count must match, every pair must be tracked, and none may repeat.
            if (state.Registry.Count != TrackedValues.Length
                || Enumerable.Any(
                    state.Registry,
                    (RegistryEntry registry) => registry == null || !Enumerable.Contains(TrackedValues, new ValueTuple<string, string>(registry.Path, registry.Name))
                )
                || Enumerable.Count(
                    Enumerable.Distinct(
                        Enumerable.Select(
                            state.Registry,
                            (RegistryEntry registry) => new ValueTuple<string, string>(registry.Path, registry.Name)
                        )
                    )
                ) != TrackedValues.Length)
            {
                throw new InvalidDataException(StringTable.GetText1068());
            }

            foreach (RegistryEntry registry2 in state.Registry)
            {
                // An existing value is either a DWord with a number or a string of at most 16384
                // characters, never both. An absent one has the shape CreateEntry records.
                bool valid = registry2.Exists
                    ? (registry2.Kind == RegistryValueKind.DWord && registry2.Number.HasValue && registry2.Text == null)
                      || (registry2.Kind == RegistryValueKind.String && registry2.Text != null && registry2.Text.Length <= 16384 && !registry2.Number.HasValue)
                    : registry2.Kind == RegistryValueKind.DWord && !registry2.Number.HasValue && registry2.Text == null;

                if (!valid)
                {
                    throw new InvalidDataException(StringTable.GetText1069() + registry2.Name);
                }
            }

            // Allows at most 1024 processes, each with a positive PID, a start time in ticks
            // within DateTime's range, a defined priority class, and a unique PID and start-time
            // pair.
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
                            (ProcessPriorityEntry priority) => new ValueTuple<int, long>(priority.Pid, priority.StartedUtc)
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

        internal static void RestoreSnapshot(PowerSnapshot target, Func<PowerSnapshot> read, Action<PowerSnapshot> restore)
        {
            ValidateSnapshot(target);
            // The live state is captured first so that a failed restore can be undone.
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

        private static void RestoreState(PowerSnapshot state)
        {
            ValidateSnapshot(state);
            // Restoring is best effort: each failed step is recorded, the remaining steps still
            // run, and all messages are thrown together as one IOException.
            List<string> list = new List<string>();

            foreach (RegistryEntry item in state.Registry)
            {
                try
                {
                    using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(item.Path, true);
                    if (!item.Exists)
                    {
                        // An entry recorded as absent is deleted; false makes an already missing
                        // value no error.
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
                    list.Add(ex.Message);
                }
            }

            try
            {
                PowerCfgRunner.RunAsync(StringTable.CachedString1052(), StringTable.GetText1062() + state.PowerScheme, 10000, default).GetAwaiter().GetResult().OutputOrThrow();
            }
            catch (Exception ex2)
            {
                list.Add(ex2.Message);
            }

            foreach (ProcessPriorityEntry priority in state.Priorities)
            {
                try
                {
                    // An ArgumentException from the applier is not counted as a failure.
                    ProcessPriorityApplier.Apply(priority, true, null);
                }
                catch (ArgumentException)
                {
                }
                catch (Exception ex3)
                {
                    list.Add(ex3.Message);
                }
            }

            if (list.Count > 0)
            {
                throw new IOException(string.Join(StringTable.LoadText109(), list));
            }
        }

        internal sealed record RegistryEntry(
            [property: JsonRequired] string Path,
            [property: JsonRequired] string Name,
            [property: JsonRequired] bool Exists,
            [property: JsonRequired] RegistryValueKind Kind,
            [property: JsonRequired] int? Number,
            [property: JsonRequired] string? Text);

        /// <summary>
        /// A process is identified by its PID together with its start time in ticks.
        /// </summary>
        internal sealed record ProcessPriorityEntry(
            [property: JsonRequired] int Pid,
            [property: JsonRequired] long StartedUtc,
            [property: JsonRequired] ProcessPriorityClass Priority);

        /// <summary>
        /// JsonRequired on every property makes a baseline file that lacks any field fail to load.
        /// </summary>
        internal sealed record PowerSnapshot(
            [property: JsonRequired] List<RegistryEntry> Registry,
            [property: JsonRequired] string PowerScheme,
            [property: JsonRequired] List<ProcessPriorityEntry> Priorities);
    }
}
