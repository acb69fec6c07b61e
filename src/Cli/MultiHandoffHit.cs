namespace UwView.Core.Cli;

/// <summary>
/// One <c>fetch-batch</c> <c>--text</c> hit, carrying its
/// <c>--handoff-multi</c> OPEN-block index.
/// </summary>
/// <param name="File">
/// The OPEN-block index this hit addresses (0-based).
/// </param>
/// <param name="Line">
/// The matched line's offset within that block.
/// </param>
public sealed record MultiHandoffHit(int File, long Line, long Offset, string Text);
