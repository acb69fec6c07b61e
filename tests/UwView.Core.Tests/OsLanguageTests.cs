/*
 * Tests of the interface language for --lang auto: the UI culture first, then the OS (here the
 * locale variables), and a fake query standing in for the Windows and macOS branches.
 */
using System;
using System.Globalization;
using System.IO;
using UwView.Core.Cli;
using Xunit;

namespace UwView.Core.Tests;

public class OsLanguageTests
{
    [Fact]
    public void IsJapaneseTakesTheUiCultureFirstThenTheLocaleVariables()
    {
        // The UI culture and both locale variables are saved so the finally block can restore them
        // for later tests.
        var culture = CultureInfo.CurrentUICulture;
        var lcAll = Environment.GetEnvironmentVariable("LC_ALL");
        var lcMessages = Environment.GetEnvironmentVariable("LC_MESSAGES");
        try
        {
            // LC_ALL says English, yet a ja-JP UI culture still gives Japanese, so the culture is
            // asked first.
            Environment.SetEnvironmentVariable("LC_ALL", "en_US.UTF-8");
            CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
            Assert.True(OsLanguage.IsJapanese());
            // The invariant culture has an empty name, so the locale variables decide. LC_ALL en
            // gives English, and once LC_ALL is empty, LC_MESSAGES ja gives Japanese.
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            Assert.False(OsLanguage.IsJapanese());
            Environment.SetEnvironmentVariable("LC_ALL", "");
            Environment.SetEnvironmentVariable("LC_MESSAGES", "ja_JP.UTF-8");
            Assert.True(OsLanguage.IsJapanese());
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
            Environment.SetEnvironmentVariable("LC_ALL", lcAll);
            Environment.SetEnvironmentVariable("LC_MESSAGES", lcMessages);
        }
    }

    [Fact]
    public void OnlyAnEmptyCultureAsksTheQuery()
    {
        // The query throws if called, which proves a non-empty culture name decides on its own.
        Func<string?> notAsked = () => throw new InvalidCastException("asked");
        Assert.True(OsLanguage.IsJapanese("ja-JP", notAsked));
        Assert.False(OsLanguage.IsJapanese("en-US", notAsked));
        Assert.True(OsLanguage.IsJapanese("", () => "ja"));
        Assert.False(OsLanguage.IsJapanese(null, () => null));
    }

    [Fact]
    public void AMissingLibraryMeansEnglishAndAnyOtherFailureReachesTheCaller()
    {
        // A missing library or entry point means English, while an IOException still reaches the
        // caller.
        Assert.False(OsLanguage.IsJapanese("", () => throw new DllNotFoundException()));
        Assert.False(OsLanguage.IsJapanese("", () => throw new EntryPointNotFoundException()));
        Assert.Throws<IOException>(() => OsLanguage.IsJapanese("", () => throw new IOException()));
    }

    /// <summary>
    /// "ja" must be the whole first tag, in any case, followed by the end, '-' or '_'.
    /// </summary>
    [Theory]
    [InlineData("ja", true)]
    [InlineData("ja-JP", true)]
    [InlineData("ja_JP.UTF-8", true)]
    [InlineData("JA", true)]
    [InlineData("jap", false)]
    [InlineData("j", false)]
    [InlineData("en_US.UTF-8", false)]
    [InlineData(null, false)]
    public void StartsWithJaWantsJaAsTheWholePrimaryTag(string? name, bool expected)
    {
        Assert.Equal(expected, OsLanguage.StartsWithJa(name));
    }
}
