/*
 * Tests of the working-folder switch: the body runs in the folder with PWD pointing there, one body
 * at a time, and both are put back afterwards, also when the body throws.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UwView.Core.Cli;
using Xunit;

namespace UwView.Core.Tests;

public class WorkingFolderTests {
    private static string NewFolder() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public async Task RunWorksInTheFolderAndPutsBothBack() {
        var folder = NewFolder();
        var before = Directory.GetCurrentDirectory();
        var pwd = Environment.GetEnvironmentVariable("PWD");
        // The body reports the current folder and PWD while it runs. Both must equal the new
        // folder's full path.
        var seen = await WorkingFolder.Run(folder, () => (Directory.GetCurrentDirectory(), Environment.GetEnvironmentVariable("PWD")));
        Assert.Equal((folder, folder), seen);
        Assert.Equal(before, Directory.GetCurrentDirectory());
        Assert.Equal(pwd, Environment.GetEnvironmentVariable("PWD"));
    }

    [Fact]
    public async Task AThrowingBodyStillPutsTheFolderBackAndUnsetsPwdAgain() {
        var before = Directory.GetCurrentDirectory();
        var pwd = Environment.GetEnvironmentVariable("PWD");
        try {
            // PWD is unset first to check that Run unsets it again rather than leaving the
            // folder's path behind.
            Environment.SetEnvironmentVariable("PWD", null);
            // Run<int> needs its type argument because the lambda only throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => WorkingFolder.Run<int>(NewFolder(), () => throw new InvalidOperationException()));
            Assert.Equal(before, Directory.GetCurrentDirectory());
            Assert.Null(Environment.GetEnvironmentVariable("PWD"));
        } finally {
            Environment.SetEnvironmentVariable("PWD", pwd);
        }
    }

    [Fact]
    public async Task ASecondBodyWaitsForTheFirst() {
        // The first body cannot finish until release is set, so it holds the switch.
        var release = new TaskCompletionSource<int>();
        var first = WorkingFolder.RunAsync(NewFolder(), () => release.Task);
        var second = WorkingFolder.Run(NewFolder(), () => 2);
        // After 100 ms the second body would have finished if it did not wait, so it must still be
        // incomplete.
        await Task.Delay(100);
        Assert.False(second.IsCompleted);
        release.SetResult(1);
        // Once the first body is released, both results arrive: 1 from the first and 2 from the
        // second.
        Assert.Equal((1, 2), (await first, await second));
    }
}
