/*
 * These tests exercise a Process wrapper on Linux by running real programs: shell scripts named
 * like .exe files, a renamed copy of /bin/sleep, and xmessage windows checked through xdpyinfo.
 * Each test builds its files in a fresh temp directory, and WaitFor polls for effects that appear
 * in the background. The window tests need an X display with xmessage and xdpyinfo installed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class ProcessTests
{
    static string TempDir()
    {
        return Directory.CreateTempSubdirectory("wince").FullName;
    }

    static string Script(string dir, string name, string body)
    {
        string path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The shebang line lets the OS run the file directly as a shell script, and the owner-only
        // read, write and execute mode makes it runnable.
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    static bool WaitFor(Func<bool> condition)
    {
        // Polls up to 100 times, 100 ms apart, for about 10 seconds in all; the final check counts
        // a condition that turns true during the last sleep.
        for (int i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(100);
        return condition();
    }

    [Fact]
    public void SpecialFileStartsFinishOsWithoutWaiting()
    {
        string root = TempDir();
        string ran = Path.Combine(root, "ran");
        // The script sleeps 3 seconds before creating the marker, so its absence right after
        // SpecialFile exits shows SpecialFile did not wait; WaitFor's 10 seconds then covers the
        // delay.
        Script(root, "sdmmcdisk/finishos.exe", "sleep 3\ntouch \"$WINCE_ROOT/ran\"");
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SpecialFile"));
        start.Environment["WINCE_ROOT"] = root;
        using (var specialFile = System.Diagnostics.Process.Start(start))
            specialFile.WaitForExit();
        Assert.False(File.Exists(ran));
        Assert.True(WaitFor(() => File.Exists(ran)));
    }

    [Fact]
    public void LaunchAppWaitsForExitAndPassesArguments()
    {
        // $# and $@ show how the argument string is split: "a b" gives two arguments, so the
        // output is "2 a b". Writing to "$0.out" puts the output next to the script.
        string script = Script(TempDir(), "args.exe", "sleep 1\necho \"$# $@\" > \"$0.out\"");
        Process.LaunchApp(script, "a b", true);
        Assert.Equal("2 a b\n", File.ReadAllText(script + ".out"));
    }

    [Fact]
    public void LaunchAppOfMissingFileThrows()
    {
        Assert.Throws<Exception>(() => Process.LaunchApp(Path.Combine(TempDir(), "missing.exe"), "", true));
    }

    [Fact]
    public void GetProcessesListsLaunchedProgramUntilKilled()
    {
        // A random name lets Single match only this test's process.
        string name = "nap" + Random.Shared.Next(100000, 1000000) + ".exe";
        string sleeper = Path.Combine(TempDir(), name);
        File.Copy("/bin/sleep", sleeper);
        Process.LaunchApp(sleeper, "60", false);

        Process process = Process.GetProcesses().Single(p => p.ProcessName == name);
        // Handle is used as the pid here, since /proc/<pid>/exe resolves to the launched file.
        Assert.Equal(sleeper, File.ResolveLinkTarget("/proc/" + process.Handle + "/exe", false).FullName);
        Assert.True(process.ThreadCount >= 1);
        process.Kill();
        Assert.DoesNotContain(Process.GetProcesses(), p => p.ProcessName == name);
        // It has ended now: a second Kill finds nothing to end.
        process.Kill();
    }

    [Fact]
    public void FindWindowByNameAndSetForegroundWindow()
    {
        using var first = System.Diagnostics.Process.Start("xmessage", "-title wince-first first");
        using var second = System.Diagnostics.Process.Start("xmessage", "-title wince-second second");
        try
        {
            IntPtr a = IntPtr.Zero, b = IntPtr.Zero;
            // The assignments inside the lambda keep the last handles found for the assertions
            // below.
            Assert.True(WaitFor(() => (a = Process.FindWindowByName("wince-first")) != IntPtr.Zero
                                   && (b = Process.FindWindowByName("wince-second")) != IntPtr.Zero));
            Assert.NotEqual(a, b);
            Assert.Equal(IntPtr.Zero, Process.FindWindowByName("wince-none"));
            Assert.True(Process.SetForegroundWindow(b));
            // The trailing comma stops a shorter hex id from matching as a prefix of a longer one.
            Assert.Contains("focus:  window 0x" + b.ToString("x") + ",", Xdpyinfo());
        }
        finally
        {
            // Runs even when an assertion fails, so no xmessage windows are left open.
            first.Kill();
            second.Kill();
        }
    }

    static string Xdpyinfo()
    {
        var start = new System.Diagnostics.ProcessStartInfo("xdpyinfo") { RedirectStandardOutput = true };
        using var xdpyinfo = System.Diagnostics.Process.Start(start);
        return xdpyinfo.StandardOutput.ReadToEnd();
    }

    [Fact]
    public void GetRunningFilenameIsTheProcessPath()
    {
        Assert.Equal(Environment.ProcessPath, Process.GetRunningFilename());
    }
}
