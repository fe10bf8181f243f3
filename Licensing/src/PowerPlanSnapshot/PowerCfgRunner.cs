using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PowerPlanSnapshot
{
    internal static class PowerCfgRunner
    {
        /// <summary>
        /// Runs the program to its end; past the timeout it is killed and the call throws.
        /// </summary>
        internal static async Task<Result> RunAsync(string fileName, string arguments, int timeoutMilliseconds, CancellationToken cancellationToken)
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(timeoutMilliseconds);
            try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { process.Kill(true); throw; }
            return new Result(process.ExitCode, await output.ConfigureAwait(false), await error.ConfigureAwait(false));
        }

        internal sealed record Result(int ExitCode, string Output, string Error)
        {
            /// <summary>
            /// The standard output; a nonzero exit code throws IOException with the error output.
            /// </summary>
            internal string OutputOrThrow() => ExitCode == 0 ? Output : throw new IOException(Error);
        }
    }
}
