/*
 * Declares three file states, with Missing first so it is the default value.
 */
namespace UwView.Core;

public enum SmallFileState {
    Missing,
    Readable,
    Unreadable
}
