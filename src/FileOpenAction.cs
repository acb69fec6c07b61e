/*
 * Declares five open actions, with ShowMain first so it is the default value.
 */
namespace UwView.Core;

public enum FileOpenAction {
    ShowMain,

    ShowTab,

    AddTab,

    OpenInMain,

    RefuseFull
}
