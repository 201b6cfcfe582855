/*
 * Tests a launcher exe by running a copy of its build under Mono in a throwaway folder, with fake
 * browsers written as shell scripts that record their arguments. Site builds that folder, plants
 * the scripts, runs the exe with ProgramFiles(x86) and XDG_DATA_HOME pointed inside it, and
 * deletes it all on Dispose. Each test sets up one Site per scenario, runs the exe, then checks
 * the exit code, stdout lines, recorded arguments and whether a profile folder was made.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// A copy of the built exe in a temp folder, run under Mono as a user starts it, with
// ProgramFiles(x86) and LocalApplicationData (XDG_DATA_HOME) in temp folders.
sealed class Site : IDisposable {
    public const string Edge = @"Microsoft\Edge\Application\msedge.exe";
    public const string Chrome = @"Google\Chrome\Application\chrome.exe";
    public readonly string Root = Directory.CreateTempSubdirectory().FullName;
    public string Exe => Path.Combine(Root, "app", "One More Hand.exe");
    public string Index => Path.Combine(Root, "app", "game", "index.html");
    public string Url => new Uri(Index).AbsoluteUri;
    public string X86 => Path.Combine(Root, "x86");
    public string Local => Path.Combine(Root, "local data");  // the space checks the quoting

    public Site(bool game) {
        Directory.CreateDirectory(Path.GetDirectoryName(Index));
        if (game) File.WriteAllText(Index, "");
        // The path climbs four folders from the test output to the launcher's Debug build;
        // File.Copy throws if that build is missing.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/One More Hand.exe"), Exe);
    }

    public string Profile(string browser) => Path.Combine(Local, "OneMoreHand", browser);

    // A "browser" that records its arguments, one a line, in <path>.args.
    public string Browser(string folder, string name, bool executable = true) {
        // Names use Windows backslashes, so they are turned into '/' for Path.Combine to build
        // nested folders on Unix.
        string path = Path.Combine(folder, name.Replace('\\', '/'));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The script writes to a .t file and then renames it, so ArgsOf never reads a half-written
        // .args file.
        File.WriteAllText(path, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{path}.t' && mv '{path}.t' '{path}.args'\n");
        // With executable false the script is left unrunnable, which stands for a browser that
        // fails to start.
        if (executable) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return path;
    }

    public static string[] ArgsOf(string browser, int waitMs) {
        // Polls every 100 ms, so 10000 allows up to 100 waits; with 0 the loop is skipped and only
        // the final check runs. Null means the script never ran.
        for (; !File.Exists(browser + ".args") && waitMs > 0; waitMs -= 100) Thread.Sleep(100);
        return File.Exists(browser + ".args") ? File.ReadAllLines(browser + ".args") : null;
    }

    public (int, string[]) Run(params string[] args) {
        var psi = new ProcessStartInfo("mono", args.Prepend(Exe)) { WorkingDirectory = Root, RedirectStandardOutput = true };
        psi.Environment["MONO_IOMAP"] = "all";
        psi.Environment["ProgramFiles(x86)"] = X86;
        psi.Environment["XDG_DATA_HOME"] = Local;
        using var process = Process.Start(psi);
        // Stdout is read to the end before waiting, so a full pipe cannot stall the child; empty
        // entries drop the trailing newline.
        string[] lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        process.WaitForExit();
        return (process.ExitCode, lines);
    }

    public void Dispose() => Directory.Delete(Root, true);
}

public class LauncherTests {
    [Fact]
    public void OpensGameInEdgeAppModeWithItsOwnProfile() {
        using var site = new Site(game: true);
        string edge = site.Browser(site.X86, Site.Edge);
        Assert.Equal(0, site.Run().Item1);
        Assert.Equal(new[] { "--app=" + site.Url, "--user-data-dir=" + site.Profile("edge"), "--no-first-run",
            "--no-default-browser-check", "--window-size=1400,920" }, Site.ArgsOf(edge, 10000));
        Assert.True(Directory.Exists(site.Profile("edge")));
    }

    [Fact]
    public void TakesEdgeBeforeChromeAndPassesOverAnEdgeThatFailsToStart() {
        using (var site = new Site(game: true)) {
            site.Browser(site.X86, Site.Chrome);
            site.Browser(site.X86, Site.Edge);
            var (code, lines) = site.Run("--print");
            Assert.Equal(0, code);
            Assert.Equal(Path.Combine(site.X86, Site.Edge), lines[0]);
        }
        using (var site = new Site(game: true)) {
            string edge = site.Browser(site.X86, Site.Edge, executable: false);
            // This Chrome sits under local data, not x86, so the launcher must look there too.
            string chrome = site.Browser(site.Local, Site.Chrome);
            Assert.Equal(0, site.Run().Item1);
            // Index 1 is the profile argument, since --app comes first.
            Assert.Equal("--user-data-dir=" + site.Profile("chrome"), Site.ArgsOf(chrome, 10000)?[1]);
            Assert.True(Directory.Exists(site.Profile("chrome")));
            // The unrunnable Edge can never record, so one check with no wait is enough.
            Assert.Null(Site.ArgsOf(edge, 0));
        }
    }

    [Fact]
    public void FallsBackToDefaultBrowserWhenThereIsNeither() {
        using var site = new Site(game: true);
        var (code, lines) = site.Run("--print");
        Assert.Equal(0, code);
        Assert.Equal(new[] { "DEFAULT " + site.Url }, lines);
        // The default-browser path makes no OneMoreHand profile folder.
        Assert.False(Directory.Exists(Path.Combine(site.Local, "OneMoreHand")));
    }

    [Fact]
    public void ReportsMissingGameFilesAndStartsNoBrowser() {
        using var site = new Site(game: false);
        string edge = site.Browser(site.X86, Site.Edge);
        var (code, lines) = site.Run("--print");
        Assert.Equal(2, code);
        Assert.Equal(new[] { "MISSING " + site.Index }, lines);
        // A one-second wait gives a wrongly started browser time to record.
        Assert.Null(Site.ArgsOf(edge, 1000));
    }

    [Fact]
    public void PrintShowsTheCommandAndStartsNothing() {
        using var site = new Site(game: true);
        string edge = site.Browser(site.X86, Site.Edge);
        var (code, lines) = site.Run("--print");
        Assert.Equal(0, code);
        // --print puts the browser path on the first line and the joined arguments on the second,
        // with the URL and the spaced profile path quoted.
        Assert.Equal(new[] { Path.Combine(site.X86, Site.Edge), "--app=\"" + site.Url + "\" --user-data-dir=\""
            + site.Profile("edge") + "\" --no-first-run --no-default-browser-check --window-size=1400,920" }, lines);
        Assert.Null(Site.ArgsOf(edge, 1000));
        Assert.False(Directory.Exists(site.Profile("edge")));
    }
}
