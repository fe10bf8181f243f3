/*
 * Locates an emulator installation on disk and recognizes its executables and processes by
 * comparing file and folder names, case-insensitively, against fixed names loaded from
 * StringTable. NormalizePath is the common entry for paths: it trims, expands environment
 * variables and yields a full path or null. ToInstallRoot and GetInstallRoot climb from an
 * executable's folder to the installation root. FindInstallation gathers roots from hints and
 * EnumerateProgramFilesCandidates, probes each for a launcher, emulator executable and adb, and
 * returns the first usable root; ResolveAdbPath and FindAdbInRoot then choose the adb file. File
 * and directory checks are injectable delegates that default to the real file system.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using App.Strings;

namespace Licensing
{
    internal static class EmulatorLocator
    {
        internal static bool IsKnownRootName(string name) => EmulatorNames.Contains(name, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A path qualifies only when it normalizes, has the expected extension and a known root
        /// name, and sits in the expected folder layout. The name from LoadText272 allows one
        /// version-numbered folder between the executable and its named parent, so in
        /// ...\X\1.2.3\file Version.TryParse("1.2.3") succeeds and the check moves up to X. Every
        /// other known name must sit exactly under two fixed named folders.
        /// </summary>
        internal static bool IsEmulatorExecutable(string path)
        {
            var fullPath = NormalizePath(path);
            // A null from NormalizePath, meaning blank, relative or malformed input, ends the
            // check early.
            if (fullPath is null || !string.Equals(Path.GetExtension(fullPath), StringTable.LoadText271(), StringComparison.OrdinalIgnoreCase)) return false;
            var name = Path.GetFileNameWithoutExtension(fullPath); if (!IsKnownRootName(name)) return false;
            var directory = Path.GetDirectoryName(fullPath);
            if (!EqualsIgnoreCase(name, StringTable.LoadText272())) return EqualsIgnoreCase(Path.GetFileName(directory), StringTable.LoadText273()) && EqualsIgnoreCase(Path.GetFileName(Path.GetDirectoryName(directory)), StringTable.LoadText274());
            if (Version.TryParse(Path.GetFileName(directory), out _)) directory = Path.GetDirectoryName(directory);
            return EqualsIgnoreCase(Path.GetFileName(directory), StringTable.LoadText275()) && EqualsIgnoreCase(Path.GetFileName(Path.GetDirectoryName(directory)), StringTable.LoadText276());
        }

        /// <summary>
        /// Does nothing on null; otherwise throws IOException when the emulator or launcher file
        /// name equals its blocked name. A null Emulator or Launcher gives a null file name, which
        /// does not match.
        /// </summary>
        internal static void EnsureNotBlocked(EmulatorInstallation installation)
        {
            if (installation is null) return;
            if (string.Equals(Path.GetFileName(installation.Emulator), StringTable.LoadText277(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(installation.Launcher), StringTable.LoadText278(), StringComparison.OrdinalIgnoreCase))
                throw new IOException(StringTable.LoadText279());
        }

        /// <summary>
        /// Accepts every known root name plus three extra names.
        /// </summary>
        internal static bool IsRecognizedName(string name) => IsKnownRootName(name) || string.Equals(name, StringTable.LoadText280(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, StringTable.LoadText281(), StringComparison.OrdinalIgnoreCase) || string.Equals(name, StringTable.LoadText282(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Takes one snapshot of all processes and tests each by name; the finally block disposes
        /// every Process object even when a match returns early.
        /// </summary>
        internal static bool AnyProcessMatches(Func<string, bool> predicate)
        {
            var processes = Process.GetProcesses();
            try
            {
                foreach (var process in processes)
                {
                    try
                    {
                        if (predicate(process.ProcessName)) return true;
                    }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { return true; }
                }

                return false;
            }
            finally
            {
                foreach (var process in processes) process.Dispose();
            }
        }

        /// <summary>
        /// For each distinct, non-blank Program Files folder, yields two candidate paths, then one
        /// fixed path last. Where both special folders resolve to the same path, the
        /// case-insensitive Distinct lists it once. FindInstallation tries roots in this order.
        /// </summary>
        internal static IEnumerable<string> EnumerateProgramFilesCandidates()
        {
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                yield return Path.Combine(root, StringTable.GetText1124(), StringTable.LoadText276()); yield return Path.Combine(root, StringTable.LoadText274());
            }
            yield return StringTable.GetText1125();
        }

        /// <summary>
        /// Strips surrounding whitespace and quotes before expansion and drops any trailing
        /// separator, so equal locations compare equal however they were typed. Relative results
        /// and paths that GetFullPath rejects give null.
        /// </summary>
        internal static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try { var expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')); return Path.IsPathFullyQualified(expanded) ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(expanded)) : null; }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        }

        /// <summary>
        /// Moves up past a version folder only when its parent has the LoadText275 name, then up
        /// once more when the folder name is one of the labels. For example, root\N\2.0 becomes
        /// root\N and then root. Path.GetDirectoryName returns null at a drive root, so the ??
        /// keeps the drive root itself.
        /// </summary>
        private static string ToInstallRoot(string directory)
        {
            if (Version.TryParse(Path.GetFileName(directory), out _) && string.Equals(Path.GetFileName(Path.GetDirectoryName(directory)), StringTable.LoadText275(), StringComparison.OrdinalIgnoreCase)) directory = Path.GetDirectoryName(directory);
            // The labels array is cached in a shared static field; ??= builds it only while that
            // field is null.
            var labels = PowerPlanSnapshot.UnsafeMemory.Labels ??= new[] { StringTable.LoadText275(), StringTable.LoadText283(), StringTable.LoadText280() };
            return labels.Contains(Path.GetFileName(directory), StringComparer.OrdinalIgnoreCase) ? Path.GetDirectoryName(directory) ?? directory : directory;
        }

        internal static string GetInstallRoot(string path) { var fullPath = NormalizePath(path); return fullPath is null ? null : ToInstallRoot(Path.GetDirectoryName(fullPath)); }

        /// <summary>
        /// Keeps only normalized entries directly under root\LoadText275 whose names parse as
        /// versions, and orders them newest first by Version, so 10.0 comes before 9.5, unlike a
        /// string sort. ToArray runs the query inside the try, so errors raised during lazy
        /// enumeration are caught and give an empty array.
        /// </summary>
        private static IEnumerable<string> GetVersionDirectories(string root, Func<string, IEnumerable<string>> listDirectories)
        {
            var versionRoot = Path.Combine(root, StringTable.LoadText275());
            try { return listDirectories(versionRoot).Select(NormalizePath).Where(d => d is not null && string.Equals(Path.GetDirectoryName(d), versionRoot, StringComparison.OrdinalIgnoreCase) && Version.TryParse(Path.GetFileName(d), out _)).OrderByDescending(d => Version.Parse(Path.GetFileName(d))).ToArray(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return Array.Empty<string>(); }
        }

        internal static EmulatorInstallation FindInstallation(string rootHint, string launcherHint, IEnumerable<string> candidates, Func<string, bool> exists = null, Func<string, IEnumerable<string>> directories = null)
        {
            exists ??= File.Exists;
            directories ??= d => Directory.Exists(d) ? Directory.GetDirectories(d) : Array.Empty<string>();
            // Root order is an existing hinted launcher's root, then the root hint, then that
            // launcher's root again even when the file is missing, then each candidate.
            var launcher = NormalizePath(launcherHint); var isLauncher = launcher is not null && LauncherFileNames.Contains(Path.GetFileName(launcher), StringComparer.OrdinalIgnoreCase); var roots = new List<string>(); if (isLauncher && exists(launcher)) roots.Add(GetInstallRoot(launcher));
            roots.Add(NormalizePath(rootHint)); if (isLauncher) roots.Add(GetInstallRoot(launcher)); roots.AddRange(candidates.Select(NormalizePath));

            // Nulls are dropped, and every root is lifted through ToInstallRoot before duplicates
            // are removed.
            foreach (var root in roots.Where(r => r is not null).Select(ToInstallRoot).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // A hinted launcher is used only when it exists and belongs to this root;
                // otherwise the first existing entry of LauncherCandidates under the root is used.
                var launcherPath = isLauncher && string.Equals(GetInstallRoot(launcher), root, StringComparison.OrdinalIgnoreCase) && exists(launcher) ? launcher : LauncherCandidates.Select(name => Path.Combine(root, name)).FirstOrDefault(exists);
                // Probes version folders newest first, then two named subfolders, then the root
                // itself.
                var probeDirectories = GetVersionDirectories(root, directories).Concat(new[] { Path.Combine(root, StringTable.LoadText275()), Path.Combine(root, StringTable.LoadText283()), root }).ToArray();
                // Takes the first folder holding any of the four emulator names. Failing that, it
                // takes the first folder holding the adb name, so adb can still be found while
                // emulator stays null.
                var executableDirectory = probeDirectories.FirstOrDefault(d => new[] { StringTable.LoadText277(), StringTable.LoadText284(), StringTable.LoadText285(), StringTable.LoadText286() }.Any(name => exists(Path.Combine(d, name)))); if (executableDirectory is null) executableDirectory = probeDirectories.FirstOrDefault(d => exists(Path.Combine(d, StringTable.LoadText287())));
                var emulator = executableDirectory is null ? null : new[] { StringTable.LoadText277(), StringTable.LoadText284(), StringTable.LoadText285(), StringTable.LoadText286() }.Select(name => Path.Combine(executableDirectory, name)).FirstOrDefault(exists);
                var adb = executableDirectory is not null && exists(Path.Combine(executableDirectory, StringTable.LoadText287())) ? Path.Combine(executableDirectory, StringTable.LoadText287()) : null;
                // A root with only adb is skipped; null comes back when no root has a launcher or
                // an emulator.
                if (launcherPath is not null || emulator is not null) return new(root, launcherPath, emulator, adb);
            }
            return null;
        }

        /// <summary>
        /// Checks a named subfolder of the root before the root itself; a null installation gives
        /// null.
        /// </summary>
        internal static string FindAdbInRoot(EmulatorInstallation installation, Func<string, bool> exists = null)
        {
            if (installation is null) return null;
            exists ??= File.Exists;
            return new[] { Path.Combine(installation.Root, StringTable.LoadText280(), StringTable.LoadText288()), Path.Combine(installation.Root, StringTable.LoadText288()) }.FirstOrDefault(exists);
        }

        /// <summary>
        /// The adb hint wins only when its file name is the adb name, the file exists, and its
        /// install root matches the installation's root, or the root hint's when there is no
        /// installation. When neither root is known, any root passes. Otherwise installation?.Adb
        /// is returned, which may be null.
        /// </summary>
        internal static string ResolveAdbPath(EmulatorInstallation installation, string adbHint, string rootHint, Func<string, bool> exists = null)
        {
            exists ??= File.Exists;
            var adb = NormalizePath(adbHint);
            var root = installation?.Root ?? (NormalizePath(rootHint) is { } fallback ? ToInstallRoot(fallback) : null);
            return adb is not null && string.Equals(Path.GetFileName(adb), StringTable.LoadText287(), StringComparison.OrdinalIgnoreCase) && exists(adb) && (root is null || string.Equals(GetInstallRoot(adb), root, StringComparison.OrdinalIgnoreCase)) ? adb : installation?.Adb;
        }

        /// <summary>
        /// Reads installation.Root directly, so installation must not be null; a missing launcher,
        /// emulator or adb is written as the LoadText114 text.
        /// </summary>
        internal static void WriteInstallationPaths(IDictionary<string, object> values, EmulatorInstallation installation) { values[StringTable.LoadText289()] = installation.Root; values[StringTable.LoadText290()] = installation.Launcher ?? StringTable.LoadText114(); values[StringTable.LoadText291()] = installation.Emulator ?? StringTable.LoadText114(); values[StringTable.LoadText292()] = installation.Adb ?? StringTable.LoadText114(); }

        /// <summary>
        /// These five names are the ones IsKnownRootName accepts; the last has the version-folder
        /// layout in IsEmulatorExecutable.
        /// </summary>
        static readonly string[] EmulatorNames = { StringTable.LoadText293(), StringTable.LoadText294(), StringTable.LoadText295(), StringTable.LoadText296(), StringTable.LoadText272() };
        /// <summary>
        /// A launcherHint counts as a launcher only when its file name is one of these.
        /// </summary>
        static readonly string[] LauncherFileNames = { StringTable.LoadText278(), StringTable.LoadText288(), StringTable.LoadText286(), StringTable.LoadText285(), StringTable.LoadText284() };
        /// <summary>
        /// Tried in this order under each root when no hinted launcher applies.
        /// </summary>
        static readonly string[] LauncherCandidates = { StringTable.LoadText297(), StringTable.LoadText278(), StringTable.LoadText298(), StringTable.LoadText288(), StringTable.LoadText299(), StringTable.LoadText300(), StringTable.LoadText301(), StringTable.LoadText286(), StringTable.LoadText285(), StringTable.LoadText284() };
        internal static bool EqualsIgnoreCase(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }
}
