/*
 * Found maps to zero, so only a match gives the conventional successful process exit.
 */
namespace UwView.Core.Cli;

// Exit codes for a command's result: found, nothing found, or an error.
public static class UvfExit {
    public const int Found = 0;
    public const int NotFound = 1;
    public const int Error = 2;
}
