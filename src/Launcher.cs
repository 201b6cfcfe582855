/*
 * Starts a local HTML game in a browser window. Main checks that game\index.html sits beside the
 * executable, turns that path into a file URI and picks a per-user data folder, then hands off to
 * Launch. Launch tries fixed Edge and Chrome install paths in order and opens the first one that
 * starts in app mode. If none starts, it passes the URI to the system's default handler. The
 * "--print" argument makes each step write to the console instead of starting anything.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;

/// <summary>
/// 「One More Hand · 最后一把」 本地启动器 —— 以 Edge/Chrome 应用模式打开游戏，
/// 找不到这两种浏览器时交给系统默认浏览器。
/// </summary>
internal static class Launcher {
    [STAThread]
    static int Main(string[] args) {
        bool dryRun = Array.IndexOf(args, "--print") >= 0;
        // BaseDirectory is the executable's folder, not the working directory, so the game folder
        // must sit next to the exe.
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string gameDir = Path.Combine(baseDir, "game");
        string indexPath = Path.Combine(gameDir, "index.html");
        
        // 检查游戏文件存在
        if (!File.Exists(indexPath)) {
            string msg = "找不到游戏文件（game\\index.html）。\n\n"
                       + "请先把压缩包整个解压出来（右键 → 全部解压缩），"
                       + "再双击解压出来的 One More Hand.exe。\n不要在压缩包里直接双击。";
            
            // The dry run skips the message box but keeps the same exit code 2.
            if (dryRun) {
                Console.WriteLine("MISSING " + indexPath);
                return 2;
            }
            MessageBox.Show(msg, AppInfo.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 2;
        }
        
        string gameUrl = new Uri(indexPath).AbsoluteUri;
        string appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppInfo.DataDir);
        
        return Launch(gameUrl, appData, indexPath, dryRun);
    }
    
    /// <summary>
    /// 启动模式（Edge/Chrome App模式，最后用默认浏览器）
    /// </summary>
    static int Launch(string gameUrl, string appData, string indexPath, bool dryRun) {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // When the x86 variable is absent, the x86 entries repeat the ProgramFiles paths.
        string programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? programFiles;

        // Each entry pairs a profile subfolder name with an executable path, and list order sets
        // priority.
        string[][] browsers = new string[][] {
            /* Edge: （顺序：x86/64 > Native > user local） */
            new string[] {"edge", Path.Combine(programFilesX86, @"Microsoft\Edge\Application\msedge.exe")},
            new string[] {"edge", Path.Combine(programFiles, @"Microsoft\Edge\Application\msedge.exe")},
            new string[] {"edge", Path.Combine(localAppData, "Microsoft\\Edge\\Application\\msedge.exe")},
            /* Chrome */
            new string[] {"chrome", Path.Combine(programFiles, @"Google\Chrome\Application\chrome.exe")},
            new string[] {"chrome", Path.Combine(programFilesX86, @"Google\Chrome\Application\chrome.exe")},
            new string[] {"chrome", Path.Combine(localAppData, @"Google\Chrome\Application\chrome.exe")}
        };

        foreach (string[] pair in browsers) {
            if (File.Exists(pair[1])) {
                // Each browser family gets its own folder, such as ...\OneMoreHand\edge, because
                // profile data differs between Edge and Chrome.
                string profile = Path.Combine(appData, pair[0]);
                string argLine = "--app=\"" + gameUrl + "\" --user-data-dir=\"" + profile + "\" --no-first-run --no-default-browser-check --window-size=1400,920";
                
                if (dryRun) {
                    Console.WriteLine(pair[1]);
                    Console.WriteLine(argLine);
                    return 0;
                }
                
                // If creating the profile or starting the process throws, the loop moves on to the
                // next candidate.
                try {
                    Directory.CreateDirectory(profile);
                    var psi = new ProcessStartInfo {
                        FileName = pair[1],
                        Arguments = argLine,
                        UseShellExecute = false
                    };
                    Process.Start(psi);
                    return 0;
                } catch {
                    continue;
                }
            }
        }
        
        // This is reached when no candidate exists or every start attempt failed.
        if (dryRun) {
            Console.WriteLine("DEFAULT " + gameUrl);
            return 0;
        }
        
        try {
            // With shell execute on, Windows opens the file URI with the registered default
            // browser.
            var psi = new ProcessStartInfo(gameUrl) { UseShellExecute = true };
            Process.Start(psi);
        } catch (Exception ex) {
            MessageBox.Show(
                "打不开浏览器：" + ex.Message + "\n\n可以手动用浏览器打开：\n" + indexPath,
                AppInfo.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        return 0;
    }
}

/// <summary>应用信息辅助类</summary>
static class AppInfo {
    public const string Title = "One More Hand · 最后一把";
    public const string ExeName = "One More Hand.exe";
    public const string DataDir = "OneMoreHand";
}
