/*
 * Declares four prompt kinds, with None first so it is the default value.
 */
namespace UwView.Core;

public enum SupportPromptKind {
    None,
    First,
    Reminder,
    Season
}
