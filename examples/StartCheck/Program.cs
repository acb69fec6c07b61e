/*
 * The start of a GUI binary that uses the library: the Linux start check comes first, with the
 * --lang auto choice as its language; where a window would open, the work runs in the folder given
 * as the first argument (the current one when there is none).
 */
using System.IO;
using System.Threading.Tasks;
using UwView.Core.Cli;

namespace UwView.Examples;

public static class Program {
	public static async Task<int> Main(string[] args) {
		if (LinuxStartCheck.Run("UwView", "uwview", OsLanguage.IsJapanese, "UWView") is { } code) {
			return code;
		}
		var folder = await WorkingFolder.Run(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory(), Directory.GetCurrentDirectory);
		System.Console.WriteLine("Worked in: " + folder);
		System.Console.WriteLine("Japanese interface: " + OsLanguage.IsJapanese());
		return UvfExit.Found;
	}
}
