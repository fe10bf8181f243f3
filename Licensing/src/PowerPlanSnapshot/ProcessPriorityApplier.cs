using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Licensing;

namespace PowerPlanSnapshot
{
    internal static class ProcessPriorityApplier
    {
        /// <summary>
        /// The running processes with a recognized name; any that exit or deny access while being
        /// read are passed over.
        /// </summary>
        internal static List<PowerPlanStore.ProcessPriorityEntry> Capture()
        {
            var entries = new List<PowerPlanStore.ProcessPriorityEntry>();
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (EmulatorLocator.IsRecognizedName(process.ProcessName)) entries.Add(new(process.Id, process.StartTime.ToUniversalTime().Ticks, process.PriorityClass));
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
                }
            }
            return entries;
        }

        /// <summary>
        /// Sets the priority only while the Pid still belongs to the same start time; otherwise
        /// throws ArgumentException, unless ignoreExited.
        /// </summary>
        internal static void Apply(PowerPlanStore.ProcessPriorityEntry entry, bool ignoreExited, Func<int, Process>? open)
        {
            open ??= Process.GetProcessById;
            bool found;
            try
            {
                using var process = open(entry.Pid);
                found = process.StartTime.ToUniversalTime().Ticks == entry.StartedUtc;
                if (found) process.PriorityClass = entry.Priority;
            }
            // A Pid that is gone throws ArgumentException, a process that has exited
            // InvalidOperationException.
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { found = false; }
            if (!found && !ignoreExited) throw new ArgumentException("Process " + entry.Pid + " is no longer running.", nameof(entry));
        }
    }
}
