/*
 * Declares three match results, with None first so it is the default value.
 */
namespace UwView.Core.Cli;

public enum IgnoreMatch {
    None,
    Ignore,
    Include
}
