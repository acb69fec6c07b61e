/*
 * Decides on Linux whether a GUI start must be refused, and if so writes a one-line reason to
 * standard error and returns exit code 1. Run checks DISPLAY and probes for the ICU common library
 * by SONAME, and picks a language only when one of the two fails. With ICU present the caller's
 * delegate picks the language. Without ICU, the language comes from a byte scan of settings.json
 * read through libc calls, then from the locale variables. MissingLibrary and
 * MissingLibraryMessage are separate helpers that Run does not call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace UwView.Core.Cli;

/// <summary>
/// Stops a GUI binary on Linux when it cannot start: ICU is missing, or there is no display (DISPLAY is unset).
/// The message goes straight to standard error in Japanese or English, and names the CLI command to use instead.
/// </summary>
public static partial class LinuxStartCheck {
	// The settings are a few hundred bytes; the cap only bounds the buffer.
	private const int MaxSettingsBytes = 1048576;

	// open/read/close straight from libc, so reading the settings file needs no .NET file layer.
	[DllImport("libc")]
	private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

	/// <summary>
	/// Returns the byte count read, 0 at end of file or a negative value on error; the loop below
	/// stops on either of the last two.
	/// </summary>
	[DllImport("libc")]
	private static unsafe extern nint read(int fd, byte* buf, nint count);

	[DllImport("libc")]
	private static extern int close(int fd);

	/// <summary>The exit code if the start must stop, otherwise null.</summary>
	/// <param name="app">The name to show at the top of the messages (UwView/UwMac).</param>
	/// <param name="cli">The command to print in the messages (uwview/uwmac).</param>
	/// <param name="japaneseFromSettings">Whether the messages should be in Japanese; used when ICU is present.</param>
	/// <param name="settingsFolder">
	/// The folder under ~/.config holding settings.json (UWView/UWMac). Used when ICU is missing: the language is then taken
	/// from the settings file here, falling back to the locale variables.
	/// </param>
	public static int? Run(string app, string cli, Func<bool> japaneseFromSettings, string? settingsFolder = null) {
		// On any other OS the check returns null and the start goes on.
		if (!OperatingSystem.IsLinux()) {
			return null;
		}
		var display = Environment.GetEnvironmentVariable("DISPLAY");
		// An empty DISPLAY counts the same as an unset one, and no other variable is looked at.
		var noDisplay = string.IsNullOrEmpty(display);
		// ICU is probed even when the display is missing, because the language choice below
		// depends on the result.
		var icuMissing = IcuMissing();
		if (!noDisplay && !icuMissing) {
			return null;
		}
		// Without ICU the delegate is never called: settings Language wins, otherwise the first
		// non-empty of LC_ALL, LC_MESSAGES and LANG decides, and with no settingsFolder only the
		// variables count.
		var japanese = icuMissing
			? JapaneseWithoutIcu(settingsFolder is { } folder ? LanguageInSettingsFile(SettingsPath(folder)) : null,
				Environment.GetEnvironmentVariable("LC_ALL"), Environment.GetEnvironmentVariable("LC_MESSAGES"), Environment.GetEnvironmentVariable("LANG"))
			: japaneseFromSettings();
		// WriteError swallows write failures, so 1 is returned even when nothing could be printed.
		WriteError(Message(app, cli, japanese, noDisplay));
		return 1;
	}

	/// <summary>The message to print. Without a display that is the no-display line; otherwise the missing-ICU line.</summary>
	public static string Message(string app, string cli, bool ja, bool noDisplay) {
		// When both checks failed, noDisplay is true, so only the no-display line is shown; the
		// ICU line appears only when a display exists.
		if (ja) {
			return noDisplay
				? NoDisplay(app, cli, true)
				: app + ": ICU のライブラリ（libicu）が入っていないため、画面を起動できません。パッケージ libicu を入れてから起動してください（CLI の " + cli + " は libicu が無くても使えます）。";
		}
		return noDisplay
			? NoDisplay(app, cli, false)
			: app + ": cannot start the app because the ICU library (libicu) is not installed. Install the libicu package and start again (the " + cli + " command works without libicu).";
	}

	/// <summary>The no-display line.</summary>
	public static string NoDisplay(string app, string cli, bool ja) => ja
		? app + ": 画面を出す先（DISPLAY）がありません。画面の無い所では CLI の " + cli + " を使ってください。"
		: app + ": no display (DISPLAY is not set). Use the " + cli + " command where there is no screen.";

	/// <summary>Whether the first set locale value names Japanese. An unset value everywhere means English.</summary>
	public static bool Japanese(params string?[] values) {
		// Argument order is priority: LC_ALL "", LC_MESSAGES "en_US.UTF-8", LANG "ja_JP.UTF-8"
		// gives false. The match is ordinal and case-sensitive, so "JA_JP" reads as English.
		foreach (var value in values) {
			if (!string.IsNullOrEmpty(value)) {
				return value.StartsWith("ja", StringComparison.Ordinal);
			}
		}
		return false;
	}

	/// <summary>
	/// The message language when ICU is missing: the settings file's <c>Language</c> ("ja"/"en") first, falling back to the locale variables.
	/// </summary>
	public static bool JapaneseWithoutIcu(string? settingsLanguage, params string?[] env) => settingsLanguage switch {
		"ja" => true,
		"en" => false,
		_ => Japanese(env),
	};

	/// <summary>
	/// XDG_CONFIG_HOME counts only when absolute, otherwise HOME + "/.config" is used; null when
	/// neither is absolute. With HOME "/home/u/" and folder "X": "/home/u/.config/X/settings.json".
	/// </summary>
	private static string? SettingsPath(string folder) {
		var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		if (string.IsNullOrEmpty(config) || config[0] != '/') {
			var home = Environment.GetEnvironmentVariable("HOME");
			if (string.IsNullOrEmpty(home) || home[0] != '/') {
				return null;
			}
			config = home.TrimEnd('/') + "/.config";
		}
		return config.TrimEnd('/') + "/" + folder + "/settings.json";
	}

	/// <summary>
	/// The Language value in the settings file, "ja" or "en", or null when there is none.
	/// Goes through libc open/read/close instead of <c>File.ReadAllText</c>. Every failure reads as "no setting".
	/// </summary>
	internal static string? LanguageInSettingsFile(string? path) {
		if (path == null) {
			return null;
		}
		try {
			var fd = open(path, 0 /*O_RDONLY*/ | 0x80900 /*O_CLOEXEC | O_NONBLOCK | O_NOCTTY*/);
			if (fd < 0) {
				return null;
			}
			try {
				// A size of zero or less ends the read with no setting.
				var size = RegularFileSize(fd);
				if (size <= 0) {
					return null;
				}
				// The buffer is the file size capped at MaxSettingsBytes, so a Language key past
				// the cap is never seen.
				var buffer = new byte[(int)Math.Min(size, MaxSettingsBytes)];
				var total = 0;
				while (total < buffer.Length) {
					nint n;
					unsafe {
						fixed (byte* p = buffer) {
							// Pinning happens per iteration, and the pointer is offset by
							// total so each read appends after the earlier bytes.
							n = read(fd, p + total, buffer.Length - total);
						}
					}
					// End of file or an error stops the loop, but the bytes read so far are still
					// scanned.
					if (n <= 0) {
						break;
					}
					total += (int)n;
				}
				return LanguageInSettings(buffer.AsSpan(0, total));
			} finally {
				// Runs on every path after a successful open, including the early return for an
				// empty size.
				close(fd);
			}
		} catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) {
			return null;
		}
	}

	/// <summary>
	/// The Language value in a settings.json's bytes, "ja" or "en", or null when the key is absent, not a string or another value.
	/// A byte scan, no JSON library; only keys at the top level (one brace level) count.
	/// </summary>
	public static string? LanguageInSettings(ReadOnlySpan<byte> json) {
		ReadOnlySpan<byte> key = "Language"u8;
		// Braces and brackets both raise depth, so a Language key inside a nested object or an
		// array element is at depth 2 or more and is ignored.
		var depth = 0;
		for (var i = 0; i < json.Length; i++) {
			var b = json[i];
			if (b is (byte)'{' or (byte)'[') {
				depth++;
			} else if (b is (byte)'}' or (byte)']') {
				depth--;
			} else if (b == (byte)'"') {
				// A string: keys and values in one walk, so braces inside a value stay invisible.
				var from = i + 1;
				var end = StringEnd(json, from);
				if (end < 0) {
					return null; // Truncated file.
				}
				i = end;
				// A depth-1 string "Language" used as a value has no colon after it, so the scan
				// moves on.
				if (depth == 1 && json[from..end].SequenceEqual(key)) {
					var colon = SkipSpace(json, end + 1);
					if (colon < json.Length && json[colon] == (byte)':') {
						var value = SkipSpace(json, colon + 1);
						if (value >= json.Length || json[value] != (byte)'"') {
							return null; // A non-string Language value: no conclusion from it.
						}
						var valueEnd = StringEnd(json, value + 1);
						if (valueEnd < 0) {
							return null;
						}
						from = value + 1;
						var lang = json[from..valueEnd];
						// Exact bytes only: "ja-JP" or "JA" give null, so the caller falls back to
						// the locale variables.
						return lang.SequenceEqual("ja"u8) ? "ja" : lang.SequenceEqual("en"u8) ? "en" : null;
					}
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the index of the closing quote, or -1 when the span ends first. For a\"b" it skips
	/// the escaped quote and returns the last quote.
	/// </summary>
	private static int StringEnd(ReadOnlySpan<byte> json, int from) {
		for (var i = from; i < json.Length; i++) {
			if (json[i] == (byte)'\\') {
				i++; // The escaped character (an escaped quote must not end the string).
			} else if (json[i] == (byte)'"') {
				return i;
			}
		}
		return -1;
	}

	private static int SkipSpace(ReadOnlySpan<byte> json, int from) {
		// Only the four JSON whitespace bytes are skipped.
		while (from < json.Length && json[from] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n') {
			from++;
		}
		return from;
	}

	/// <summary>
	/// Whether globalization-invariant mode is requested, by the app switch or by the environment variable ("1" or "true").
	/// </summary>
	public static bool InvariantRequested(string? env, bool? appSwitch) =>
		appSwitch == true || env == "1" || string.Equals(env, "true", StringComparison.OrdinalIgnoreCase);

	private static bool IcuMissing() {
		bool? appSwitch = AppContext.TryGetSwitch("System.Globalization.Invariant", out var value) ? value : null;
		// With invariant mode requested, ICU is reported as present even if it is absent, so no
		// ICU message is shown.
		if (InvariantRequested(Environment.GetEnvironmentVariable("DOTNET_SYSTEM_GLOBALIZATION_INVARIANT"), appSwitch)) {
			return false;
		}
		// Probes libicuuc from the newest to the oldest major version.
		for (var major = 255; major >= 50; major--) {
			if (NativeLibrary.TryLoad(IcuName(major), out var handle)) {
				NativeLibrary.Free(handle);
				return false;
			}
		}
		return true;
	}

	// The SONAME carries the major version alone (libicuuc.so.67).
	public static string IcuName(int major) {
		// Three characters cover every major from 50 to 255: 67 gives "67" and libicuuc.so.67, and
		// 105 gives "105".
		Span<char> digits = stackalloc char[3];
		var n = 0;
		if (major >= 100) {
			digits[n++] = (char)('0' + major / 100);
		}
		if (major >= 10) {
			digits[n++] = (char)('0' + major / 10 % 10);
		}
		digits[n++] = (char)('0' + major % 10);
		return string.Concat("libicuuc.so.".AsSpan(), digits[..n]);
	}

	/// <summary>
	/// Writes the line to standard error straight to file descriptor 2, without going through Console.Error.
	/// </summary>
	private static void WriteError(string message) {
		try {
			// ownsHandle false keeps fd 2 open when the handle is disposed.
			using var handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(2, ownsHandle: false);
			// Buffer size 0 turns off FileStream buffering, so the bytes go out on Write.
			using var stream = new FileStream(handle, FileAccess.Write, 0);
			// UTF-8 carries the Japanese text as multi-byte sequences; the newline ends the line.
			var bytes = Encoding.UTF8.GetBytes(message + "\n");
			stream.Write(bytes, 0, bytes.Length);
		} catch (Exception e) when (e is IOException or ObjectDisposedException or UnauthorizedAccessException or NotSupportedException or ArgumentException) {
			// No fd 2 to write to: nothing to report.
		}
	}

	/// <summary>
	/// The name of a library the exception says failed to load, or null when it is not a load failure.
	/// Prefers the line saying "cannot open shared object file"; otherwise the first line of the message.
	/// </summary>
	public static string? MissingLibrary(Exception? e) {
		// Walks the inner-exception chain, and the first DllNotFoundException decides; null only
		// when the chain has none.
		for (; e != null; e = e.InnerException) {
			if (e is DllNotFoundException) {
				foreach (var line in e.Message.Split('\n')) {
					if (line.Contains("cannot open shared object file", StringComparison.Ordinal)) {
						return line.Trim();
					}
				}
				// With no preferred line, the first line of the message is used, trimmed.
				return e.Message.Split('\n')[0].Trim();
			}
		}
		return null;
	}

	/// <summary>The message for a missing shared library other than ICU, with the failure detail.</summary>
	public static string MissingLibraryMessage(string app, string cli, bool ja, string detail) => ja
		? app + ": 画面に要るライブラリが入っていないため、起動できません（" + detail + "）。画面の無い所では CLI の " + cli + " を使ってください。"
		: app + ": cannot start the app because a library it needs for the screen is not installed (" + detail + "). Use the " + cli + " command where there is no screen.";
}
