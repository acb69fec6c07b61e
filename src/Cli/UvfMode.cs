/*
 * Declares three modes, with OpenGui first so an unset UvfMode means OpenGui.
 */
namespace UwView.Core.Cli;

public enum UvfMode {
    OpenGui,
    Search,
    SearchInGui
}
