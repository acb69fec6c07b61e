/*
 * Tests of the Linux start check and the missing-library report: Run's line on standard error, the
 * settings file read through libc, and the rules that pick the language and the line.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UwView.Core.Cli;
using Xunit;

// Tests that change environment variables or the working folder must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UwView.Core.Tests;

/// <summary>
/// These tests call libc's dup, dup2, close and mkfifo directly, so they need a Unix libc to load.
/// </summary>
public class LinuxStartCheckTests {
	[DllImport("libc")]
	private static extern int dup(int fd);

	[DllImport("libc")]
	private static extern int dup2(int fd, int to);

	[DllImport("libc")]
	private static extern int close(int fd);

	[DllImport("libc")]
	private static extern int mkfifo([MarshalAs(UnmanagedType.LPUTF8Str)] string path, uint mode);

	// What the action writes to file descriptor 2, which Run writes to directly.
	private static string StandardError(Action action) {
		var path = Path.GetTempFileName();
		try {
			using (var file = File.OpenWrite(path)) {
				// A copy of the real descriptor 2 is kept so it can be put back. dup2 then points
				// descriptor 2 at the temp file, which catches writes that go past Console.Error.
				var saved = dup(2);
				dup2((int)file.SafeFileHandle.DangerousGetHandle(), 2);
				try {
					action();
				} finally {
					// Descriptor 2 is restored even when the action throws, and the saved copy is
					// closed so each call leaves no extra descriptor open.
					dup2(saved, 2);
					close(saved);
				}
			}
			// The file is read only after the using block has closed the stream, so everything
			// written is in it.
			return File.ReadAllText(path, Encoding.UTF8);
		} finally {
			File.Delete(path);
		}
	}

	[Fact]
	public void RunStopsWithoutDisplayAndLetsTheStartGoOnWithOne() {
		var display = Environment.GetEnvironmentVariable("DISPLAY");
		try {
			// An empty DISPLAY counts as no display. Run returns 1 and writes the NoDisplay line
			// plus a newline, in Japanese here because the delegate returns true.
			Environment.SetEnvironmentVariable("DISPLAY", "");
			int? code = 0;
			// ICU is present here, so the caller's delegate picks the language.
			var error = StandardError(() => code = LinuxStartCheck.Run("UwView", "uwview", () => true, "UWView"));
			Assert.Equal(1, code);
			Assert.Equal(LinuxStartCheck.NoDisplay("UwView", "uwview", true) + "\n", error);

			Environment.SetEnvironmentVariable("DISPLAY", ":0");
			// With a display set, Run returns null so the start goes on, and the throwing language
			// delegate does not make the call fail.
			Assert.Null(LinuxStartCheck.Run("UwView", "uwview", () => throw new InvalidOperationException(), "UWView"));
		} finally {
			Environment.SetEnvironmentVariable("DISPLAY", display);
		}
	}

	[Fact]
	public void MissingLibraryTakesTheSharedObjectLineOfTheFirstDllNotFoundInTheChain() {
		// The DllNotFoundException is the inner exception, so the chain is searched. Of its two
		// lines, the one naming the shared object file is taken, with its trailing space and
		// newline trimmed.
		var e = new InvalidOperationException("screen", new DllNotFoundException(
			"Unable to load shared library 'libSkiaSharp'\nlibSkiaSharp.so: cannot open shared object file: No such file or directory \n"));
		var detail = LinuxStartCheck.MissingLibrary(e);
		Assert.Equal("libSkiaSharp.so: cannot open shared object file: No such file or directory", detail);
		Assert.Equal("UwView: cannot start the app because a library it needs for the screen is not installed (" + detail
			+ "). Use the uwview command where there is no screen.", LinuxStartCheck.MissingLibraryMessage("UwView", "uwview", false, detail!));
	}

	[Fact]
	public void MissingLibraryFallsBackToTheFirstLineAndIsNullWithoutADllNotFound() {
		// With no shared-object line, the first line is taken, trimmed. An IOException that
		// mentions a shared object does not count, and null gives null.
		Assert.Equal("Unable to load libfoo", LinuxStartCheck.MissingLibrary(new DllNotFoundException(" Unable to load libfoo \nmore")));
		Assert.Null(LinuxStartCheck.MissingLibrary(new InvalidOperationException("x", new IOException("libfoo.so: cannot open shared object file"))));
		Assert.Null(LinuxStartCheck.MissingLibrary(null));
	}

	/// <summary>
	/// Only a string value of a top-level "Language" key is taken. Keys inside nested objects and
	/// arrays are skipped, and "Language" used as a value is not taken for the key. An escaped
	/// quote or brace inside a string does not upset the scan. A number value, "ja-JP" or a cut-off
	/// document gives null.
	/// </summary>
	[Theory]
	[InlineData("{\"Language\": \"ja\"}", "ja")]
	[InlineData("{ \"Theme\" : \"dark\",\n\t\"Language\" :\"en\" }", "en")]
	[InlineData("{\"Window\": {\"Language\": \"ja\"}, \"List\": [{\"Language\": \"ja\"}]}", null)]
	[InlineData("{\"Name\": \"Language\", \"Language\": \"ja\"}", "ja")]
	[InlineData("{\"Name\": \"a\\\"{b\", \"Language\": \"en\"}", "en")]
	[InlineData("{\"Language\": 1, \"Other\": \"ja\"}", null)]
	[InlineData("{\"Language\": \"ja-JP\"}", null)]
	[InlineData("{\"Language\": \"ja", null)]
	[InlineData("{\"Lang", null)]
	public void LanguageInSettingsReadsOnlyATopLevelStringKey(string json, string? expected) {
		Assert.Equal(expected, LinuxStartCheck.LanguageInSettings(Encoding.UTF8.GetBytes(json)));
	}

	[Fact]
	public void LanguageInSettingsFileReadsARegularFileOnlyAndNoSettingOtherwise() {
		// The same path is tried as missing, then as a regular file, a directory and a FIFO, and
		// only the regular file yields a language.
		var folder = Directory.CreateTempSubdirectory().FullName;
		try {
			var path = Path.Combine(folder, "settings.json");
			Assert.Null(LinuxStartCheck.LanguageInSettingsFile(path));
			File.WriteAllText(path, "{\"Theme\": \"dark\", \"Language\": \"ja\"}");
			Assert.Equal("ja", LinuxStartCheck.LanguageInSettingsFile(path));
			File.Delete(path);
			Directory.CreateDirectory(path);
			Assert.Null(LinuxStartCheck.LanguageInSettingsFile(path));
			Directory.Delete(path);
			// 0x180 is mode 0600, read and write for the owner only.
			Assert.Equal(0, mkfifo(path, 0x180));
			// Opened without blocking, so no writer is needed for the call to return.
			Assert.Null(LinuxStartCheck.LanguageInSettingsFile(path));
		} finally {
			Directory.Delete(folder, true);
		}
	}

	/// <summary>
	/// A settings value of ja or en decides. "ja-JP" falls through, and an empty LC_ALL is skipped,
	/// so LC_MESSAGES en beats LANG ja. Upper-case "JA_JP" is not Japanese, and nothing set means
	/// English.
	/// </summary>
	[Theory]
	[InlineData("ja", "en_US.UTF-8", null, null, true)]
	[InlineData("en", "ja_JP.UTF-8", null, null, false)]
	[InlineData("ja-JP", "", "en_US.UTF-8", "ja_JP.UTF-8", false)]
	[InlineData(null, null, "ja_JP.UTF-8", "en_US.UTF-8", true)]
	[InlineData(null, null, null, "ja_JP.UTF-8", true)]
	[InlineData(null, "JA_JP", null, null, false)]
	[InlineData(null, null, null, null, false)]
	public void SettingsLanguageComesBeforeLcAllLcMessagesAndLang(string? settings, string? lcAll, string? lcMessages, string? lang, bool ja) {
		Assert.Equal(ja, LinuxStartCheck.JapaneseWithoutIcu(settings, lcAll, lcMessages, lang));
	}

	[Fact]
	public void MessageIsTheNoDisplayLineWithoutADisplayElseTheIcuLine() {
		// The third argument picks Japanese. The fourth, when true, gives the no-display line and,
		// when false, the ICU line.
		Assert.Equal(LinuxStartCheck.NoDisplay("A", "a", true), LinuxStartCheck.Message("A", "a", true, true));
		Assert.Equal("A: no display (DISPLAY is not set). Use the a command where there is no screen.", LinuxStartCheck.Message("A", "a", false, true));
		Assert.Contains("ICU のライブラリ", LinuxStartCheck.Message("A", "a", true, false));
		Assert.StartsWith("A: cannot start the app because the ICU library (libicu) is not installed.", LinuxStartCheck.Message("A", "a", false, false));
	}

	/// <summary>
	/// The major version is appended in plain decimal, from two to three digits.
	/// </summary>
	[Theory]
	[InlineData(50, "libicuuc.so.50")]
	[InlineData(72, "libicuuc.so.72")]
	[InlineData(100, "libicuuc.so.100")]
	[InlineData(255, "libicuuc.so.255")]
	public void IcuNameCarriesTheMajorVersion(int major, string name) {
		Assert.Equal(name, LinuxStartCheck.IcuName(major));
	}

	/// <summary>
	/// Either source can ask for invariant mode. A switch of true wins over "0", and a variable of
	/// "1" or "TRUE" in any case wins over a switch of false. "0" and "yes" ask for nothing.
	/// </summary>
	[Theory]
	[InlineData(null, null, false)]
	[InlineData("1", null, true)]
	[InlineData("TRUE", false, true)]
	[InlineData("0", true, true)]
	[InlineData("0", false, false)]
	[InlineData("yes", null, false)]
	public void InvariantRequestedByTheSwitchOrTheVariable(string? env, bool? appSwitch, bool expected) {
		Assert.Equal(expected, LinuxStartCheck.InvariantRequested(env, appSwitch));
	}
}
