/*
 * Runs a caller's work with the process's current directory and PWD pointed at a given folder,
 * then restores both. RunAsync holds a one-slot gate, saves the old values, switches, awaits the
 * work and restores everything in finally. Run wraps a synchronous body so it takes the same path.
 */
namespace UwView.Core.Cli;

/// <summary>
/// Switches the process's working folder, and PWD with it, for the
/// duration of a piece of work, and puts both back afterwards.
/// Only one piece of work runs at a time.
/// </summary>
public static class WorkingFolder {

    // The process's working folder is one thing for the whole process,
    // not one per thread - so two callers running at the same time
    // would each switch it out from under the other. One at a time is
    // the only safe arrangement - a second caller arriving while this
    // one is still running simply waits its turn.
    private static readonly System.Threading.SemaphoreSlim Gate = new(1, 1);

    public static async System.Threading.Tasks.Task<T> RunAsync<T>(
        string folder,
        System.Func<System.Threading.Tasks.Task<T>> body,
        System.Threading.CancellationToken ct = default) {
        // The wait comes before the try, so a cancelled wait throws without releasing a slot it
        // never held.
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        string previous = System.IO.Directory.GetCurrentDirectory();
        // $PWD is not updated by SetCurrentDirectory, so it is switched
        // too, and put back afterwards.
        string? previousPwd = System.Environment.GetEnvironmentVariable("PWD");

        try {
            System.IO.Directory.SetCurrentDirectory(folder);
            System.Environment.SetEnvironmentVariable("PWD", folder);
            // If the switch fails or the body throws, the finally still restores both values and
            // releases the gate.
            return await body().ConfigureAwait(false);
        }
        finally {
            try {
                System.IO.Directory.SetCurrentDirectory(previous);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) {
                // the original folder is no longer there to go back to -
                // the work is already finished either way, so this is
                // nothing worth failing over.
            }
            // When PWD was unset, previousPwd is null, and setting it to null removes the variable
            // again.
            System.Environment.SetEnvironmentVariable("PWD", previousPwd);

            Gate.Release();
        }
    }

    /// <summary>
    /// body() runs inside the lambda, after the gate is held and the folder is switched, so its
    /// exceptions reach RunAsync's finally.
    /// </summary>
    public static System.Threading.Tasks.Task<T> Run<T>(
        string folder,
        System.Func<T> body,
        System.Threading.CancellationToken ct = default
    ) => RunAsync(folder, () => System.Threading.Tasks.Task.FromResult(body()), ct);
}
