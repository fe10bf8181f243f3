/*
 * Reads display size and density through a caller-supplied command runner, resets both, and checks
 * that the reset took effect. ApplyAndVerifyAsync takes a snapshot first. If the reset or its
 * check fails, it reapplies the saved values, reads the display again, and always ends by throwing
 * an IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using App.Strings;

namespace Licensing
{
    internal static class DisplayProbe
    {
        internal sealed record DisplaySnapshot(string PhysicalSize, string Size, string PhysicalDensity, string Density);
        /// <summary>
        /// Returns group 1 of the single scoped match, and group 1 of the optional second-pattern
        /// match or a fixed table text when that line is absent.
        /// </summary>
        private static (string Matched, string Fallback) ParseResetLine(string Output, string SettingKey, string CurrentScope)
        {
            MatchCollection ScopedMatches = Regex.Matches(
                Output, StringTable.LoadText068() + SettingKey + StringTable.LoadText069() + CurrentScope + StringTable.LoadText070(), RegexOptions.Multiline);
            MatchCollection SystemDefaultMatches = Regex.Matches(
                Output, StringTable.LoadText071() + SettingKey + StringTable.LoadText069() + CurrentScope + StringTable.LoadText070(), RegexOptions.Multiline);
            // Ignores blank and whitespace-only lines, so two matching lines plus one stray line
            // gives 3 against 2 matches and is rejected.
            int TotalNonEmptyLineCount = Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Count(x => !string.IsNullOrWhiteSpace(x));
            // Requires exactly one scoped match, at most one second match, and no other content
            // lines.
            if (ScopedMatches.Count != 1 || SystemDefaultMatches.Count > 1 || TotalNonEmptyLineCount != ScopedMatches.Count + SystemDefaultMatches.Count)
            {
                throw new InvalidDataException(StringTable.LoadText072() + SettingKey + StringTable.LoadText073());
            }
            return (
                ScopedMatches[0].Groups[1].Value,
                SystemDefaultMatches.Count == 0 ? StringTable.LoadText074() : SystemDefaultMatches[0].Groups[1].Value);
        }
        /// <summary>
        /// Each parse fills the snapshot's Physical field with its first value and the plain field
        /// with its second.
        /// </summary>
        internal static async Task<DisplaySnapshot> ReadDisplayAsync(Func<string, Task<string>> InvokeAdb)
        {
            string SizeLine = await InvokeAdb(StringTable.GetText1107());
            (string CurrentPhysicalSize, string CurrentSize) = ParseResetLine(SizeLine, StringTable.GetText1108(), StringTable.GetText1109());
            string DensityLine = await InvokeAdb(StringTable.GetText1110());
            (string CurrentPhysicalDensity, string CurrentDensity) = ParseResetLine(DensityLine, StringTable.GetText1111(), StringTable.GetText1112());
            return new DisplaySnapshot(CurrentPhysicalSize, CurrentSize, CurrentPhysicalDensity, CurrentDensity);
        }
        // Resets size and density, verifies the reset; on failure restores the previous values and reports.
        internal static async Task ApplyAndVerifyAsync(Func<string, Task<string>> InvokeAdb)
        {
            // Taken before any change so the catch block has values to restore.
            DisplaySnapshot Snapshot = await ReadDisplayAsync(InvokeAdb);
            try
            {
                await InvokeAdb(StringTable.GetText1113());
                await InvokeAdb(StringTable.GetText1114());
                // Record equality compares all four fields, so the physical values must be
                // unchanged and Size and Density must equal the fallback text.
                if (await ReadDisplayAsync(InvokeAdb) != Snapshot with
                {
                    Size = StringTable.LoadText074(),
                    Density = StringTable.LoadText074()
                })
                {
                    // Thrown inside the try, so it also goes through the restore path.
                    throw new IOException(StringTable.GetText1115());
                }
            }
            catch (Exception ex)
            {
                var Messages = new List<string>();
                // Each command is a table prefix plus a saved value; a failure is recorded and the
                // next command still runs.
                foreach (string Command in new[] { StringTable.GetText1116() + Snapshot.Size, StringTable.GetText1117() + Snapshot.Density })
                {
                    try { await InvokeAdb(Command); }
                    catch (Exception inner) { Messages.Add(inner.Message); }
                }
                try
                {
                    // Restoring counts as complete only when a fresh read matches the snapshot in
                    // all four fields.
                    if (await ReadDisplayAsync(InvokeAdb) != Snapshot)
                    {
                        Messages.Add(StringTable.GetText1118());
                    }
                }
                catch (Exception inner) { Messages.Add(inner.Message); }
                // Restore problems are appended to the first error's message; either way the
                // original exception stays as the inner exception.
                if (Messages.Count > 0)
                {
                    throw new IOException(StringTable.GetText1119() + ex.Message + StringTable.LoadText167() + string.Join(StringTable.LoadText167(), Messages), ex);
                }
                throw new IOException(StringTable.GetText1120() + ex.Message, ex);
            }
        }
    }
}
