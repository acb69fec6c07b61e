namespace UwView.Core.Cli;

/// <summary>
/// The result of one <c>fetch-batch</c> <c>--text</c> grep.
/// </summary>
/// <param name="Hits">
/// Total matched lines.
/// </param>
/// <param name="Truncated">
/// Whether the emitted hit list was truncated.
/// </param>
public readonly record struct RawGrepOutcome(long Hits, bool Truncated);
