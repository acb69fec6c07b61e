/*
 * Decides whether the interface language is Japanese, for `--lang auto`. The public IsJapanese()
 * hands the current UI culture name and the private Query to the testable overload. That overload
 * answers from the culture when it is non-empty, and otherwise asks the OS, treating a missing
 * native library or entry point as English. Query picks one source per platform, and every string
 * it yields is judged by the same StartsWithJa test.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace UwView.Core.Cli;

/// <summary>
/// OS-level preferred language, for <c>--lang auto</c>. The process's
/// culture (<c>CultureInfo.CurrentUICulture</c>) is consulted first; the
/// OS is queried only when that comes back empty:
/// <list type="bullet">
/// <item><description><b>Windows</b> —
/// <c>GetUserDefaultUILanguage</c> (kernel32; the user's own UI
/// language).</description></item>
/// <item><description><b>macOS</b> —
/// <c>CFLocaleCopyPreferredLanguages</c> (CoreFoundation), the index-0
/// result.</description></item>
/// <item><description><b>Unix / everything else</b> — the POSIX
/// environment chain, in precedence order.</description></item>
/// </list>
/// </summary>
/// <remarks>
/// Never thrown for: the query returning nothing or something without
/// a Japanese primary subtag; a missing native library; missing
/// environment variables. Those all fall through to "not Japanese"/
/// English rather than failing a command that would otherwise have
/// succeeded.
/// </remarks>
public static class OsLanguage
{
    /// <summary>
    /// Returns a LANGID, and Query reads only its low ten bits.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    /// <summary>
    /// These CoreFoundation imports are reached only on macOS, because Query checks the OS first.
    /// </summary>
    private const string CoreFoundation =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    // kCFStringEncodingUTF8.
    private const uint Utf8 = 0x08000100;

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFLocaleCopyPreferredLanguages();

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFArrayGetCount(IntPtr array);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, IntPtr index);

    /// <summary>
    /// Returns nonzero on success; it fails when the string plus its terminating NUL does not fit
    /// the buffer or cannot be converted.
    /// </summary>
    [DllImport(CoreFoundation)]
    private static extern byte CFStringGetCString(IntPtr str, byte[] buffer, IntPtr size, uint encoding);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr obj);

    /// <summary>
    /// Whether the language this process runs under is Japanese.
    /// </summary>
    public static bool IsJapanese()
        => IsJapanese(CultureInfo.CurrentUICulture.Name, Query);

    /// <summary>
    /// <paramref name="queryOs"/> runs only when
    /// <paramref name="cultureName"/> came back empty: an already-resolved
    /// process culture never pays for an OS query at all. The parameter
    /// allows each platform's query path to be driven by a fake in tests.
    /// </summary>
    public static bool IsJapanese(string? cultureName, Func<string?> queryOs)
    {
        // A non-empty culture decides alone, so "ja-JP" gives true and "en-US" false whatever the
        // OS reports; an empty name, as with the invariant culture, falls through to the OS query.
        if (!string.IsNullOrEmpty(cultureName))
            return StartsWithJa(cultureName);

        // Only the listed exception types become false; any other exception thrown by queryOs
        // reaches the caller.
        try
        {
            return StartsWithJa(queryOs());
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                       or InvalidOperationException or System.Security.SecurityException)
        {
            // Without a native library to ask, the answer is
            // "not Japanese" (English).
            return false;
        }
    }

    /// <summary>
    /// Primary-language (<c>ja-JP</c>/<c>ja_JP.UTF-8</c>/<c>ja</c>)
    /// test, not <c>name.StartsWith("ja")</c> alone — a <c>"jap"</c>
    /// prefix is Japanese-shaped but is not a language tag at all.
    /// </summary>
    public static bool StartsWithJa(string? name)
        => name is { Length: >= 2 }
           && name.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
           && (name.Length == 2 || !char.IsLetter(name[2]));

    /// <summary>
    /// POSIX precedence chain: <c>LC_ALL</c> → <c>LC_MESSAGES</c> →
    /// <c>LANG</c>, each skipping an empty value.
    /// </summary>
    public static string? FromEnvironment(params string?[] values)
    {
        // The first non-empty value wins: with LC_ALL empty, LC_MESSAGES unset and LANG
        // "ja_JP.UTF-8", LANG is returned; if every value is null or empty, null is returned and
        // StartsWithJa treats it as not Japanese.
        foreach (var value in values)
            if (!string.IsNullOrEmpty(value)) return value;
        return null;
    }

    /// <summary>
    /// The raw OS query; <see cref="IsJapanese()" /> is the normal
    /// entry point.
    /// </summary>
    public static string? QueryOs()
        => Query();

    private static string? Query()
    {
        // Reduced to "ja" or "other" so Windows ends in the same StartsWithJa test as the other
        // platforms.
        if (OperatingSystem.IsWindows())
        {
            // PRIMARYLANGID = lang & 0x3FF; LANG_JAPANESE = 0x11.
            return (GetUserDefaultUILanguage() & 0x3FF) == 0x11 ? "ja" : "other";
        }

        if (OperatingSystem.IsMacOS())
            return MacPreferredLanguage();

        // Unix (GNU/Linux, BSD): POSIX LC_ALL → LC_MESSAGES → LANG.
        return FromEnvironment(
        [
            Environment.GetEnvironmentVariable("LC_ALL"),
            Environment.GetEnvironmentVariable("LC_MESSAGES"),
            Environment.GetEnvironmentVariable("LANG"),
        ]);
    }

    private static string? MacPreferredLanguage()
    {
        var langs = CFLocaleCopyPreferredLanguages();
        // A null array means there is no preference list, and returning before the try keeps
        // CFRelease from ever getting a null reference.
        if (langs == IntPtr.Zero) return null;
        try
        {
            if (CFArrayGetCount(langs) < 1) return null;

            // With a fixed 64-byte buffer, a longer tag makes the conversion fail, and the method
            // returns null.
            var buffer = new byte[64];
            var ok = CFStringGetCString(
                CFArrayGetValueAtIndex(langs, 0), buffer, buffer.Length, Utf8);
            if (ok == 0) return null;

            // Cuts the text at the NUL terminator the conversion writes; the whole buffer is used
            // only if no NUL is found.
            var nul = Array.IndexOf(buffer, (byte)0);
            return Encoding.UTF8.GetString(buffer, 0, nul < 0 ? buffer.Length : nul);
        }
        finally
        {
            // Releases the array owned through the Copy call; the element from
            // CFArrayGetValueAtIndex is borrowed and is not released.
            CFRelease(langs);
        }
    }
}
