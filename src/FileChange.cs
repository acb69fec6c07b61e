/*
 * Declares six change values, with None first so it is the default value.
 */
namespace UwView.Core;

public enum FileChange {
    None,
    Grew,
    Truncated,
    Rewritten,
    Replaced,
    Deleted
}
