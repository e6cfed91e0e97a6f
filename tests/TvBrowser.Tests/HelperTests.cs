/*
 * Runs the built helper executable under mono with session and parent-process arguments and checks
 * its exit code and standard error. It also calls BrowserProfileLease directly against fresh
 * temporary directories. Each Acquire is expected to return a distinct profile-NN folder under
 * profiles/webview2-v1, and a disposed lease's folder is expected to be handed out again. Folders
 * that are symlinks, that hold files without an owner marker, or that carry a foreign marker are
 * expected to be skipped, and a symlinked profiles directory is expected to throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using DorraVik.TvBrowser;
using Xunit;

namespace TvBrowser.Tests;

// The helper's start, its profile lease and its end.
public class HelperTests
{
    /// <summary>
    /// Standard error is read to the end before waiting, so a full error pipe cannot stall the
    /// helper. The 60-second limit fails the test instead of hanging it.
    /// </summary>
    static (int Code, string Error) Run(string arguments)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DorraVik.TvBrowser.exe");
        // The executable path is quoted so that a base directory containing spaces stays a single
        // argument to mono.
        using var helper = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardError = true })!;
        var error = helper.StandardError.ReadToEnd();
        Assert.True(helper.WaitForExit(60000));
        return (helper.ExitCode, error);
    }
    /// <summary>
    /// Each test gets its own GUID-named directory, so its leases never collide with those of
    /// another test.
    /// </summary>
    static string Temp() { var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
    static string Profiles(string dir) => Path.Combine(dir, "profiles", "webview2-v1");
    /// <summary>
    /// The libc symlink call returns 0 on success. It plants links that the lease code must not
    /// follow, which ties these tests to a Unix libc.
    /// </summary>
    [DllImport("libc")] static extern int symlink(string target, string link);

    /// <summary>
    /// The first case passes a valid 32-hex session plus an unknown flag. The second passes a
    /// 16-hex session. Both must exit with code 2.
    /// </summary>
    [Theory]
    [InlineData("--session 0123456789abcdef0123456789abcdef --verbose", "Unknown or incomplete helper argument.")]
    [InlineData("--session 0123456789abcdef --parent-pid 1", "Expected --session <32 hex GUID> --parent-pid <PID>.")]
    public void WrongArgumentsEndWithCode2(string arguments, string message)
    {
        var (code, error) = Run(arguments);
        Assert.Equal(2, code);
        Assert.Contains(message, error);
    }

    [Fact]
    public void StartsTakesAProfileEndsAndReleasesIt()
    {
        // Under Mono the command pipe can't be made (PipeSecurity), which ends the helper as a shutdown does.
        var (code, error) = Run("--session " + Guid.NewGuid().ToString("N") + " --parent-pid " + Process.GetCurrentProcess().Id);
        // Exit code 0 together with the "TV pipe: " text shows that the helper reached pipe setup
        // and then shut down normally.
        Assert.Equal(0, code);
        Assert.Contains("TV pipe: ", error);
        // The helper leases from the test's own base directory, so profile-00 there must keep its
        // owner marker. A new in-process lease receiving that same path shows the helper released
        // it on exit.
        var profile = Path.Combine(Profiles(AppDomain.CurrentDomain.BaseDirectory), "profile-00");
        Assert.True(File.Exists(Path.Combine(profile, BrowserProfileLease.OwnerFile)));
        using var again = BrowserProfileLease.Acquire(AppDomain.CurrentDomain.BaseDirectory);
        Assert.Equal(profile, again.ProfilePath);
    }

    [Fact]
    public void LeasesTakeDistinctProfilesAndNeverUnknownData()
    {
        var dir = Temp();
        Directory.CreateDirectory(Path.Combine(Profiles(dir), "profile-00"));
        // A file with no owner marker makes profile-00 unknown data, so the first lease is
        // expected to skip it and take profile-01.
        File.WriteAllText(Path.Combine(Profiles(dir), "profile-00", "cookies"), "");
        var first = BrowserProfileLease.Acquire(dir);
        using var second = BrowserProfileLease.Acquire(dir);
        Assert.Equal(Path.Combine(Profiles(dir), "profile-01"), first.ProfilePath);
        Assert.Equal(Path.Combine(Profiles(dir), "profile-02"), second.ProfilePath);
        // The first lease is disposed explicitly, so the next Acquire can show that its folder is
        // reused.
        first.Dispose();
        using var reused = BrowserProfileLease.Acquire(dir);
        Assert.Equal(first.ProfilePath, reused.ProfilePath);
    }

    [Fact]
    public void LeaseRefusesLinksForeignMarkersAndAFullSet()
    {
        var dir = Temp(); var root = Profiles(dir); var elsewhere = Temp();
        Directory.CreateDirectory(Path.Combine(root, "profile-01"));
        Assert.Equal(0, symlink(elsewhere, Path.Combine(root, "profile-00")));
        File.WriteAllText(Path.Combine(root, "profile-01", BrowserProfileLease.OwnerFile), "another tool\n");
        using var lease = BrowserProfileLease.Acquire(dir);
        Assert.Equal(Path.Combine(root, "profile-02"), lease.ProfilePath);
        // Because the linked folder stays empty, the lease did not write through the link at
        // profile-00.
        Assert.Empty(Directory.GetFileSystemEntries(elsewhere));
        var held = new BrowserProfileLease[5];
        // Five more leases are expected to use up every slot the lease will hand out, so the next
        // Acquire must throw IOException.
        for (var i = 0; i < held.Length; i++) held[i] = BrowserProfileLease.Acquire(dir);
        Assert.Throws<IOException>(() => BrowserProfileLease.Acquire(dir));
        var linked = Temp();
        // Here the profiles directory itself is a link, which must also be refused.
        Assert.Equal(0, symlink(elsewhere, Path.Combine(linked, "profiles")));
        Assert.Throws<IOException>(() => BrowserProfileLease.Acquire(linked));
        foreach (var h in held) h.Dispose();
    }
}
