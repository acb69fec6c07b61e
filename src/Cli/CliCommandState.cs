/*
 * Declares five command states, with Missing first so it is the default value.
 */
namespace UwView.Core.Cli;

public enum CliCommandState {
    Missing,
    AppNotInPlace,
    NotInstalled,
    Installed,
    OtherTarget
}
