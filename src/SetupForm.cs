/*
 * Installs or removes a version-specific add-in layer for the CAD host SLDWORKS.exe, either
 * through a small dialog or from command-line flags. Main parses the flags and handles the /detect
 * report and UAC relaunch. It then either runs the form or calls Silent, which builds a hidden
 * form and calls RunInstall or RunUninstall directly. Install checks its preconditions, picks one
 * adapter from the detected host versions, and removes the other adapter. It then extracts
 * embedded payload resources, registers the main DLL with 64-bit RegAsm, and writes add-in and
 * Apps & Features registry keys. Every step reports through Log, which writes the on-screen box
 * and setup.log and pumps window messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZalneNix.Setup
{
    // 多版本安装器：
    //   - 探测本机 SolidWorks，并安装对应的适配层；
    //   - 安装时清理另一套适配层并重注册，不残留旧套导致双加载。
    public class SetupForm : Form
    {
        /// <summary>
        /// Used as the key name under the AddIns, AddInsStartup and CLSID registry paths, so the
        /// write and delete methods must use this same string.
        /// </summary>
        const string Guid = "{6D2A17F4-8B3C-4F71-9C2E-1A2B3C4D5E01}";
        const string Title = "坚石工具箱";
        const string Version = "V7.13";
        const string Publisher = "坚石工作室";
        /// <summary>
        /// Under HKLM, written at the end of a successful install and deleted during uninstall.
        /// </summary>
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalneNix";

        /// <summary>
        /// Each row is { adapter folder name, first supported year, last supported year }, with
        /// both bounds inclusive. AdapterFor returns the first row whose range matches, so the
        /// ranges must not overlap.
        /// </summary>
        static readonly string[][] Adapters =
        {
            new[] { "Sw2024", "2024", "2099" },
            new[] { "Sw2016Plus", "2016", "2023" },
        };

        /// <summary>
        /// _log is both the on-screen log and the text that Silent prints and saves afterwards.
        /// </summary>
        TextBox _log;
        Button _install, _uninstall, _close, _openLog;
        Label _status;

        /// <summary>
        /// Builds a fixed-size layout. Detection runs here through DetectSummary, so it runs once
        /// for each form instance, including the hidden instance that Silent creates.
        /// </summary>
        public SetupForm()
        {
            Text = "坚石工具箱 安装器 " + Version;
            ClientSize = new System.Drawing.Size(660, 460);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            var head = new Label { Text = "坚石工具箱 for SolidWorks　" + Version, Font = new System.Drawing.Font("Microsoft YaHei", 15f, System.Drawing.FontStyle.Bold), Bounds = new System.Drawing.Rectangle(18, 14, 620, 40) };
            Controls.Add(head);
            _status = new Label { Font = new System.Drawing.Font("Microsoft YaHei", 9f), Bounds = new System.Drawing.Rectangle(20, 58, 620, 60) };
            // Filled once at construction and not refreshed after an install or uninstall.
            _status.Text = DetectSummary();
            Controls.Add(_status);
            _install = new Button { Text = "安装 / 修复", Bounds = new System.Drawing.Rectangle(20, 124, 160, 42) };
            _install.Click += (sender, e) => RunInstall(false);
            Controls.Add(_install);
            _uninstall = new Button { Text = "卸载", Bounds = new System.Drawing.Rectangle(192, 124, 110, 42) };
            _uninstall.Click += (sender, e) => RunUninstall(false);
            Controls.Add(_uninstall);
            _openLog = new Button { Text = "打开日志", Bounds = new System.Drawing.Rectangle(310, 124, 110, 42) };
            _openLog.Click += (sender, e) =>
            {
                try { Process.Start("notepad.exe", LogPath()); }
                catch (Exception ex) { MessageBox.Show("打不开日志：" + ex.Message, Title); }
            };
            Controls.Add(_openLog);
            // Because CancelButton is set to this button below, pressing Esc clicks it, so the
            // Click handler's Close() covers Esc as well.
            _close = new Button { Text = "关闭", Bounds = new System.Drawing.Rectangle(540, 124, 100, 42), DialogResult = DialogResult.Cancel };
            // DialogResult alone closes only a modal dialog; Application.Run shows this form modeless.
            _close.Click += (sender, e) => Close();
            Controls.Add(_close);
            _log = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, Font = new System.Drawing.Font("Consolas", 9f), Bounds = new System.Drawing.Rectangle(20, 176, 620, 265) };
            Controls.Add(_log);
            CancelButton = _close;
            // These lines also go to setup.log, so every launch of the form adds a header to the
            // file.
            Log("安装包：" + Application.ExecutablePath);
            Log("提示：安装前请关闭 SolidWorks，否则 DLL 被占用会失败。");
            Log("日志文件：" + LogPath());
        }

        // %ProgramW6432% 指向标准 Program Files，不受本进程位数影响；取不到时退回当前进程的 Program Files。
        static string ProgramFilesRoot()
        {
            var pf = Environment.GetEnvironmentVariable("ProgramW6432");
            if (string.IsNullOrEmpty(pf)) pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            return Path.Combine(pf, "ZalneNix");
        }

        /// <summary>
        /// For example, "Sw2024" maps to &lt;Program Files&gt;\ZalneNix\Sw2024.
        /// </summary>
        static string AdapterDir(string adapter) { return Path.Combine(ProgramFilesRoot(), adapter); }

        // setup.log 写在公共目录：管理员和普通用户都能看，不依赖当前身份。
        static string LogPath()
        {
            // Falls back to the usual location when the environment variable is missing.
            var common = Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData";
            var dir = Path.Combine(common, "ZalneNix");
            // A failed create is ignored here; the later append in Log then fails too and is
            // swallowed there.
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, "setup.log");
        }

        /// <summary>
        /// Reads the Release DWORD of the v4 Full key. A missing key, a missing value or any read
        /// or convert error counts as "not installed".
        /// </summary>
        static bool HasNet48()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    if (k == null) return false;
                    var r = k.GetValue("Release");
                    if (r == null) return false;
                    return Convert.ToInt32(r) >= 528040; // 4.8
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Any failure while querying the token counts as non-admin. The result gates install and
        /// uninstall and is also shown in the status label.
        /// </summary>
        static bool IsAdmin()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        /// <summary>
        /// One detected SLDWORKS.exe. Year is a string, and for majors below 20 it holds the raw
        /// major number instead of a year.
        /// </summary>
        class SwInstall
        {
            public string Year;
            public int Major;     // 主版本号 + 1992 = 年份（32 → 2024）
            public string Exe;    // SLDWORKS.exe 全路径
        }

        // 探测本机 SolidWorks 安装（明确到 major version）。
        static List<SwInstall> DetectSolidWorks()
        {
            var list = new List<SwInstall>();
            // Holds lower-cased exe paths so the same file found through different spellings is
            // added once.
            var seen = new List<string>();

            // 1) 注册表
            AddFromHive(RegistryHive.LocalMachine, RegistryView.Registry64, list, seen);
            AddFromHive(RegistryHive.LocalMachine, RegistryView.Registry32, list, seen);
            AddFromHive(RegistryHive.CurrentUser, RegistryView.Default, list, seen);

            // 2) 标准安装目录（注册表不全或路径被改时兜底）
            var roots = new[]
            {
                Environment.GetEnvironmentVariable("ProgramW6432"),
                Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                Environment.GetEnvironmentVariable("ProgramFiles"),
            };
            foreach (var pf in roots)
            {
                if (string.IsNullOrEmpty(pf)) continue;
                ScanCorpRoot(Path.Combine(pf, "SOLIDWORKS Corp"), list, seen);
                // Both spellings are scanned; where the file system ignores case they name the
                // same folder, and AddExe drops the repeat.
                ScanCorpRoot(Path.Combine(pf, "SolidWorks Corp"), list, seen);
            }

            // 3) 各盘根目录常见装法（其它盘 / 改过默认安装位）
            try
            {
                // An exception while listing drives ends this stage but keeps everything found so
                // far.
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (d.DriveType != DriveType.Fixed) continue;
                    var root = d.Name;
                    ScanCorpRoot(Path.Combine(root, "SOLIDWORKS Corp"), list, seen);
                    ScanCorpRoot(Path.Combine(root, @"Program Files\SOLIDWORKS Corp"), list, seen);
                    ScanCorpRoot(Path.Combine(root, @"Program Files (x86)\SOLIDWORKS Corp"), list, seen);
                    try
                    {
                        foreach (var sub in Directory.GetDirectories(root))
                        {
                            var name = Path.GetFileName(sub).ToUpperInvariant();
                            // Only top-level folders whose upper-cased name starts with SW20, for
                            // example "sw2022", are searched for a vendor folder.
                            if (!name.StartsWith("SW20")) continue;
                            ScanCorpRoot(Path.Combine(sub, "SOLIDWORKS Corp"), list, seen);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Ordinal comparison of strings, which orders four-digit years numerically, for
            // example "2018" before "2024".
            list.Sort((a, b) => string.Compare(a.Year, b.Year, StringComparison.Ordinal));
            return list;
        }

        /// <summary>
        /// Reads every subkey of SOFTWARE\SolidWorks whose upper-cased name starts with "SOLIDWORKS
        /// ", and takes the install folder from its Setup subkey. Any registry error abandons this
        /// hive silently.
        /// </summary>
        static void AddFromHive(RegistryHive hive, RegistryView view, List<SwInstall> list, List<string> seen)
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(hive, view))
                using (var sw = root.OpenSubKey(@"SOFTWARE\SolidWorks"))
                {
                    if (sw == null) return;
                    foreach (var name in sw.GetSubKeyNames())
                    {
                        if (!name.ToUpperInvariant().StartsWith("SOLIDWORKS ")) continue;
                        using (var ver = sw.OpenSubKey(name + @"\Setup"))
                        {
                            if (ver == null) continue;
                            var folder = ver.GetValue("SolidWorks Folder");
                            if (folder == null) continue;
                            var fs = folder.ToString();
                            if (string.IsNullOrEmpty(fs)) continue;
                            // A trailing backslash is trimmed first, so "D:\SW\" becomes
                            // "D:\SW\SLDWORKS.exe".
                            AddExe(Path.Combine(fs.TrimEnd('\\'), "SLDWORKS.exe"), list, seen);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Checks the folder itself and each immediate subfolder, one level deep only.
        /// </summary>
        static void ScanCorpRoot(string root, List<SwInstall> list, List<string> seen)
        {
            if (!Directory.Exists(root)) return;
            AddExe(Path.Combine(root, "SLDWORKS.exe"), list, seen);
            string[] subs;
            try { subs = Directory.GetDirectories(root); } catch { return; }
            foreach (var sub in subs) AddExe(Path.Combine(sub, "SLDWORKS.exe"), list, seen);
        }

        /// <summary>
        /// The path is marked as seen before its version is read, so a file whose version cannot be
        /// read is not retried when another source finds it again.
        /// </summary>
        static void AddExe(string exe, List<SwInstall> list, List<string> seen)
        {
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
            var key = exe.ToLowerInvariant();
            if (seen.Contains(key)) return;
            seen.Add(key);
            int major = MajorOf(exe);
            if (major <= 0) return;
            // Majors from 20 upward become years, for example 24 → 2016. A smaller major stays as
            // it is ("19"), which AdapterFor then rejects.
            var year = (major >= 20 ? (major + 1992) : major).ToString();
            list.Add(new SwInstall { Exe = exe, Major = major, Year = year });
        }

        static int MajorOf(string exe)
        {
            try
            {
                var ver = FileVersionInfo.GetVersionInfo(exe).FileVersion;
                if (string.IsNullOrEmpty(ver)) return 0;
                int major;
                if (!int.TryParse(ver.Split('.')[0], out major)) return 0;
                return major;
            }
            catch { return 0; }
        }

        /// <summary>
        /// For example, "2020" skips the Sw2024 row (2024–2099) and matches Sw2016Plus. "2015",
        /// "19" or a non-numeric string gives null.
        /// </summary>
        static string AdapterFor(string year)
        {
            // 2016–2023 → Sw2016Plus；2024 及以上 → Sw2024。
            int y;
            if (!int.TryParse(year, out y)) return null;
            foreach (var a in Adapters)
            {
                int min, max;
                if (!int.TryParse(a[1], out min) || !int.TryParse(a[2], out max)) continue;
                if (y >= min && y <= max) return a[0];
            }
            return null;
        }

        // 默认装「机器上检测到的最新支持版本」对应的适配层；没检测到 SW 则跳过并提示。
        static string PickAdapter(out int year)
        {
            year = 0;
            var all = DetectSolidWorks();
            string pick = "";
            int pickYear = 0;
            foreach (var i in all)
            {
                var a = AdapterFor(i.Year);
                if (a == null) continue;
                int y;
                if (!int.TryParse(i.Year, out y)) continue;
                if (y > pickYear) { pickYear = y; pick = a; }
            }
            year = pickYear;
            return pick;
        }

        /// <summary>
        /// Runs detection again and calls HasNet48 and IsAdmin, so the label shows the same gates
        /// that RunInstall checks.
        /// </summary>
        static string DetectSummary()
        {
            var sb = new StringBuilder();
            var all = DetectSolidWorks();
            if (all.Count == 0)
                sb.Append("未检测到 SolidWorks。已查注册表 SolidWorks\\SOLIDWORKS 20xx\\Setup 与各盘 Program Files 目录；若装在非标准路径，确认 SLDWORKS.exe 存在后重跑本安装包。");
            else
            {
                sb.Append("检测到：");
                for (int i = 0; i < all.Count; i++)
                {
                    if (i > 0) sb.Append("；");
                    var a = AdapterFor(all[i].Year);
                    sb.Append("SW" + all[i].Year + " → " + (a == null ? "本包不支持（需 2016 及以上）" : a));
                }
                sb.Append("。安装会只装选中那一套，另一套不落盘。");
            }
            sb.Append("\r\n.NET 4.8：" + (HasNet48() ? "已就绪" : "未检测到，请先安装 .NET Framework 4.8"));
            sb.Append("　管理员：" + (IsAdmin() ? "是" : "否（未提权，安装会被拒绝）"));
            sb.Append("\r\n安装目录：" + ProgramFilesRoot());
            return sb.ToString();
        }

        // /detect：探测到的 SW 安装列表与环境报告。
        static string DetectReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("PelvoDex 探测报告 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("管理员：" + (IsAdmin() ? "是" : "否"));
            sb.AppendLine("SW 占用检测：" + (IsSolidWorksRunning() ? "占用（会拦安装）" : "未占用") + "　" + SwProcessDetail());
            var all = DetectSolidWorks();
            if (all.Count == 0) sb.AppendLine("未检测到 SolidWorks（注册表与 Program Files 均未找到 SLDWORKS.exe）");
            foreach (var i in all)
                sb.AppendLine("SW" + i.Year + "（major " + i.Major + "）→ " + i.Exe + "　适配层：" + (AdapterFor(i.Year) == null ? "不支持" : AdapterFor(i.Year)));
            return sb.ToString();
        }

        /// <summary>
        /// Every message is timestamped and goes to the text box and setup.log, and then the window
        /// message queue is pumped.
        /// </summary>
        void Log(string s)
        {
            var line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s;
            _log.AppendText(line + "\r\n");
            try { File.AppendAllText(LogPath(), line + "\r\n", new UTF8Encoding(false)); } catch { }
            // DoEvents lets the window repaint during the synchronous install. Clicks are
            // processed too, which is why RunInstall and RunUninstall disable both buttons
            // first.
            Application.DoEvents();
        }

        /// <summary>
        /// The gates run in the order admin, .NET 4.8, host running, supported host. Each failed
        /// gate sets its own ExitCode (4, 2, 5, 3) and returns before anything on disk changes.
        /// Exceptions after the gates set 1, and success leaves ExitCode unchanged.
        /// </summary>
        void RunInstall(bool silent)
        {
            // Disabling both buttons keeps a click processed by DoEvents in Log from starting a
            // second install or an uninstall in the middle of this one.
            _install.Enabled = _uninstall.Enabled = false;
            try
            {
                Log("=== 开始安装 " + Version + " ===");
                if (!IsAdmin()) { Log("失败：当前不是管理员权限。请右键安装包 → 以管理员身份运行。"); if (!silent) MessageBox.Show("需要管理员权限。请右键安装包 → 以管理员身份运行。", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); Environment.ExitCode = 4; return; }
                // 缺 .NET 直接拦，不往目录里塞不可用的 DLL。
                if (!HasNet48()) { Log("失败：未检测到 .NET Framework 4.8。请先安装（Win10 1903+ 自带，老机器需手动装）。"); if (!silent) MessageBox.Show("本机缺少 .NET Framework 4.8，安装无法继续。\r\n下载：https://dotnet.microsoft.com/download/dotnet-framework/net48", Title, MessageBoxButtons.OK, MessageBoxIcon.Error); Environment.ExitCode = 2; return; }
                if (IsSolidWorksRunning()) { Log("失败：SolidWorks 正在运行，DLL 被占用。" + SwProcessDetail()); if (!silent) MessageBox.Show("请先关闭 SolidWorks 再点安装。\r\n（若已关闭仍弹此提示，说明有残留进程，重启电脑或结束 SLDWORKS.exe 后重试。）", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); Environment.ExitCode = 5; return; }

                int yr;
                var adapter = PickAdapter(out yr);
                if (string.IsNullOrEmpty(adapter)) { Log("失败：没有可用的 SolidWorks（本包支持 2016–2026）。"); if (!silent) MessageBox.Show("未检测到可用的 SolidWorks（本包支持 2016 及以上）。\r\n请先安装 SolidWorks，或在 SolidWorks 装好后重跑本安装包。", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); Environment.ExitCode = 3; return; }
                Log("选中适配层：" + adapter + "（对应 SolidWorks " + yr + "）");

                // Shared payload files and the uninstaller copy go directly under this root.
                var root = ProgramFilesRoot();
                // 安装时清理另一套适配层，防 SolidWorks 同一插件双加载。
                CleanOtherAdapter(adapter);

                var dest = AdapterDir(adapter);
                // Created up front; ExtractAll also creates the parent folder of each file it
                // writes.
                Directory.CreateDirectory(dest);
                ExtractAll(root, adapter);
                Log("文件已释放到：" + dest);

                // Both adapter folders contain a DLL of this same name; the folder chosen by dest
                // decides which one is registered.
                var mainDll = Path.Combine(dest, "ZalneNix.Sw2024.dll");
                if (!File.Exists(mainDll)) throw new Exception("释放后找不到主程序集：" + mainDll);

                // Regasm throws when registration fails, so add-in keys and the uninstall entry
                // are written only after it succeeds.
                Regasm(mainDll, false);
                WriteAddInKeys();
                WriteUninstallEntry(adapter);
                // Runs after the uninstall entry, so on a first install EstimatedSize does not
                // include this copy.
                CopySelfForUninstall(root);

                Log("=== 安装完成 ===");
                Log("打开 SolidWorks → 工具 → 插件 → 勾选「坚石工具箱」，工具栏即出现全部命令。");
                Log("用户日志：%LOCALAPPDATA%\\ZalneNix\\telvitec.log");
                Log("卸载：控制面板「应用和功能」找「坚石工具箱」，或运行 " + Path.Combine(root, "卸载坚石工具箱.exe"));
                if (!silent) MessageBox.Show("安装完成（适配层 " + adapter + "）。\r\n请在 SolidWorks 中启用插件：工具 → 插件 → 勾选「坚石工具箱」。", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log("安装失败：" + ex.Message);
                Log(ex.StackTrace);
                if (!silent) MessageBox.Show("安装失败：" + ex.Message + "\r\n\r\n安装日志：" + LogPath(), Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
            }
            finally { _install.Enabled = _uninstall.Enabled = true; }
        }

        // 把不是本次要装的适配层反注册 + 删掉，避免 SolidWorks 同时加载两套
        void CleanOtherAdapter(string keep)
        {
            foreach (var a in Adapters)
            {
                var name = a[0];
                if (name == keep) continue;
                var dir = AdapterDir(name);
                if (!Directory.Exists(dir)) continue;
                var dll = Path.Combine(dir, "ZalneNix.Sw2024.dll");
                if (File.Exists(dll)) { try { Regasm(dll, true); } catch (Exception e) { Log("  清理旧适配层注册失败（可忽略）：" + e.Message); } }
                RemoveDirectory(dir);
                Log("  已移除另一套适配层：" + name);
            }
        }

        /// <summary>
        /// The confirmation appears only in interactive mode. Order: unregister and delete each
        /// adapter folder, remove add-in, CLSID and uninstall keys, then clear the root folder.
        /// </summary>
        void RunUninstall(bool silent)
        {
            if (!silent && MessageBox.Show("确定卸载坚石工具箱？（图号台账与授权信息会保留）", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _install.Enabled = _uninstall.Enabled = false;
            try
            {
                Log("=== 开始卸载 ===");
                // 与安装一致：非管理员删不掉 HKLM 与安装目录，先拦下，不报「卸载完成」。
                if (!IsAdmin()) { Log("失败：当前不是管理员权限。请以管理员身份运行卸载程序。"); if (!silent) MessageBox.Show("需要管理员权限。请以管理员身份运行卸载程序。", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); Environment.ExitCode = 4; return; }
                if (IsSolidWorksRunning()) { Log("失败：SolidWorks 正在运行。" + SwProcessDetail()); if (!silent) MessageBox.Show("请先关闭 SolidWorks 再卸载。", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); Environment.ExitCode = 5; return; }

                // 先反注册 COM
                foreach (var a in Adapters)
                {
                    var dir = AdapterDir(a[0]);
                    var dll = Path.Combine(dir, "ZalneNix.Sw2024.dll");
                    if (File.Exists(dll)) { try { Regasm(dll, true); } catch (Exception e) { Log("  反注册失败：" + e.Message); } }
                    // RemoveDirectory logs its own failures and never throws, so the remaining
                    // steps still run.
                    RemoveDirectory(dir);
                }
                DeleteAddInKeys();
                DeleteClsidKeys();
                DeleteUninstallEntry();

                try
                {
                    var root = ProgramFilesRoot();
                    if (Directory.Exists(root))
                    {
                        // 自身可能仍在运行，删不掉的文件跳过
                        foreach (var f in Directory.GetFiles(root)) { try { File.Delete(f); } catch { } }
                        // Without the recursive flag, this throws if anything is left in root,
                        // such as a file that could not be deleted above. The catch below logs
                        // that.
                        Directory.Delete(root);
                        Log("  已删除安装根目录");
                    }
                }
                catch (Exception e) { Log("  安装根目录清理失败（可能仍被占用）：" + e.Message); }
                Log("=== 卸载完成（台账与授权信息保留在 %LOCALAPPDATA%\\ZalneNix）===");
                if (!silent) MessageBox.Show("已卸载。坚石工具箱留下的图号台账与授权信息未删除，重装后可继续使用。", Title);
            }
            catch (Exception ex)
            {
                Log("卸载失败：" + ex.Message);
                if (!silent) MessageBox.Show("卸载失败：" + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
            }
            finally { _install.Enabled = _uninstall.Enabled = true; }
        }

        /// <summary>
        /// Deletes top-level files only. A subfolder makes Directory.Delete fail, which is logged.
        /// All failures are logged and none is thrown to the caller.
        /// </summary>
        void RemoveDirectory(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                // 先逐文件清掉只读等属性，降低 Delete 目录时的残留
                foreach (var f in Directory.GetFiles(dir))
                {
                    try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                    catch (Exception e) { Log("  删不掉 " + f + "：" + e.Message); }
                }
                try { Directory.Delete(dir); Log("  目录已删除：" + dir); }
                catch (Exception e) { Log("  目录删除失败（文件可能被占用）：" + e.Message); }
            }
            catch (Exception e) { Log("  清理目录失败：" + e.Message); }
        }

        // 卸载/安装前：确认 SolidWorks 进程是否「真的」还占着 DLL。
        // 光看 Process 名会有误判：没窗口的残留 SLDWORKS.exe 未必锁着文件。
        // 判定：有可见主窗口，或（有线程但无窗口 且 插件 DLL 确实被独占打开）。
        static bool IsSolidWorksRunning()
        {
            // Processes that throw while being inspected are skipped.
            bool anyProc = false;
            foreach (var p in Process.GetProcessesByName("SLDWORKS"))
            {
                try
                {
                    if (p.HasExited) continue;
                    // 无线程的残留进程不算
                    if (p.Threads.Count == 0) continue;
                    if (p.MainWindowHandle != IntPtr.Zero) return true; // 用户可见的会话 → 真在运行
                    anyProc = true;
                }
                catch { }
            }
            // Reached only when a live process with threads exists and none of them shows a main
            // window.
            if (anyProc) return IsPluginDllLocked(); // 还有线程但没窗口：看 DLL 到底锁没锁
            return false;
        }

        // 插件 DLL 若被进程占用，独占打开会失败；能独占打开 = 没锁。
        static bool IsPluginDllLocked()
        {
            // Checks both DLL names in every adapter folder and skips files that are absent. The
            // first IOException means locked. Other exceptions, such as access denied, are not
            // counted as a lock.
            foreach (var a in Adapters)
            {
                var dir = AdapterDir(a[0]);
                foreach (var name in new[] { "ZalneNix.Sw2024.dll", "ZalneNix.Core.dll" })
                {
                    var p = Path.Combine(dir, name);
                    if (!File.Exists(p)) continue;
                    try
                    {
                        using (var fs = new FileStream(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    }
                    catch (IOException) { return true; } // 独占打开失败 → 确实还被进程占着
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one entry per SLDWORKS process, showing its PID, thread count, window state and
        /// exit state. A process that throws while being read is left out.
        /// </summary>
        static string SwProcessDetail()
        {
            var sb = new StringBuilder();
            foreach (var p in Process.GetProcessesByName("SLDWORKS"))
            {
                try { sb.Append("PID " + p.Id + "（线程 " + p.Threads.Count + (p.MainWindowHandle != IntPtr.Zero ? "，有窗口" : "，无窗口") + (p.HasExited ? "，已退出未释放" : "") + "）"); }
                catch { }
            }
            return sb.Length > 0 ? sb.ToString() : "未枚举到进程";
        }

        // 资源命名：Payload$文件名（公共文件，放安装根目录）、Payload$适配层$文件名（该适配层专属）。
        void ExtractAll(string root, string adapter)
        {
            var asm = Assembly.GetExecutingAssembly();
            int n = 0, skipped = 0;
            foreach (var rn in asm.GetManifestResourceNames())
            {
                if (!rn.StartsWith("Payload$")) continue;
                var full = rn.Substring("Payload$".Length);
                var parts = full.Split('$');
                string outPath;
                if (parts.Length == 1) outPath = Path.Combine(root, parts[0]);                 // 公共：根目录
                else if (parts.Length == 2)
                {
                    if (parts[0] != adapter) { skipped++; continue; }                     // 专属：只取本机需要的适配层
                    outPath = Path.Combine(AdapterDir(adapter), parts[1]);
                }
                else { skipped++; continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                using (var src = asm.GetManifestResourceStream(rn))
                {
                    if (src == null) throw new Exception("安装包缺少资源：" + full);
                    // FileMode.Create overwrites an existing file, so a repair replaces earlier
                    // payload files.
                    using (var dst = new FileStream(outPath, FileMode.Create, FileAccess.Write)) src.CopyTo(dst);
                }
                // The size is whole KB rounded down, so a 1500-byte file logs as 1 KB.
                Log("  释放 " + Path.GetFileName(outPath) + "  " + (new FileInfo(outPath).Length / 1024) + " KB");
                n++;
            }
            Log("  共释放 " + n + " 个文件" + (skipped > 0 ? "（跳过其它适配层 " + skipped + " 个）" : ""));
        }

        void CopySelfForUninstall(string root)
        {
            // 把安装包自身复制到安装根目录，作为「从控制面板卸载」时的入口
            try
            {
                var self = Application.ExecutablePath;
                var dest = Path.Combine(root, "卸载坚石工具箱.exe");
                // When the running exe is already the installed copy, the copy is skipped, since a
                // file cannot be copied onto itself.
                if (string.Equals(self, dest, StringComparison.OrdinalIgnoreCase)) return;
                File.Copy(self, dest, true);
                Log("  已放置卸载程序：" + dest);
            }
            catch (Exception e) { Log("  放置卸载程序失败（不影响使用，控制面板仍可卸载）：" + e.Message); }
        }

        // ---------- 注册：调 64 位 .NET Framework 的 RegAsm ----------

        void Regasm(string dll, bool unregister)
        {
            // SolidWorks 是 64 位，所以必须注册到 64 位 .NET 运行时。
            var reg = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", @"Microsoft.NET\Framework64\v4.0.30319\RegAsm.exe");
            // Throws when RegAsm is missing; the uninstall and cleanup callers catch this, while
            // install turns it into a failure.
            if (!File.Exists(reg)) throw new Exception("找不到 RegAsm.exe：" + reg);
            var psi = new ProcessStartInfo(reg);
            // For example, unregistering builds: /u /codebase /nologo "<dll>".
            psi.Arguments = (unregister ? "/u " : "") + "/codebase /nologo \"" + dll + "\"";
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            using (var p = Process.Start(psi))
            {
                // Standard output is read to the end first, then standard error, then the method
                // waits for exit. Only standard error text is logged.
                var stdout = p.StandardOutput.ReadToEnd();
                var stderr = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Log("  RegAsm 退出码=" + p.ExitCode + (string.IsNullOrEmpty(stderr) ? "" : "  输出：" + stderr.Trim()));
                // When registering, exit codes 0 and 1 are accepted. Unregistering never throws on
                // an exit code.
                if (!unregister && p.ExitCode != 0 && p.ExitCode != 1) throw new Exception("注册失败，退出码 " + p.ExitCode + "：" + stderr.Trim());
            }
        }

        /// <summary>
        /// Uses the same four paths that DeleteAddInKeys removes.
        /// </summary>
        void WriteAddInKeys()
        {
            // HKLM + HKCU 双写（与卸载清理范围一致）。
            WriteKey(Registry.LocalMachine, @"SOFTWARE\SolidWorks\AddIns\" + Guid);
            WriteKey(Registry.CurrentUser,  @"SOFTWARE\SolidWorks\AddIns\" + Guid);
            WriteKey(Registry.LocalMachine, @"SOFTWARE\SolidWorks\AddInsStartup\" + Guid);
            WriteKey(Registry.CurrentUser,  @"SOFTWARE\SolidWorks\AddInsStartup\" + Guid);
            Log("  已写入 SolidWorks AddIns 注册项（HKLM + HKCU）");
        }

        static void WriteKey(RegistryKey root, string path)
        {
            // CreateSubKey also opens an existing key, so a reinstall overwrites the three values.
            using (var k = root.CreateSubKey(path))
            {
                if (k == null) return;
                k.SetValue("", 1, RegistryValueKind.DWord);                       // 启动后加载
                k.SetValue("Description", "坚石工具箱：非标装备设计与清单编码工具集", RegistryValueKind.String);
                k.SetValue("Title", Title, RegistryValueKind.String);
            }
        }

        void DeleteAddInKeys()
        {
            DeleteKey(Registry.LocalMachine, @"SOFTWARE\SolidWorks\AddIns\" + Guid);
            DeleteKey(Registry.CurrentUser,  @"SOFTWARE\SolidWorks\AddIns\" + Guid);
            DeleteKey(Registry.LocalMachine, @"SOFTWARE\SolidWorks\AddInsStartup\" + Guid);
            DeleteKey(Registry.CurrentUser,  @"SOFTWARE\SolidWorks\AddInsStartup\" + Guid);
            Log("  已清理 SolidWorks AddIns 注册项");
        }

        /// <summary>
        /// Removes the CLSID key under the default views and again under the explicit 32-bit views.
        /// A failure to open those views is ignored.
        /// </summary>
        void DeleteClsidKeys()
        {
            DeleteKey(Registry.LocalMachine, @"SOFTWARE\Classes\CLSID\" + Guid);
            DeleteKey(Registry.CurrentUser,  @"SOFTWARE\Classes\CLSID\" + Guid);
            try
            {
                using (var localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var currentUser32 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                {
                    DeleteKey(localMachine32, @"SOFTWARE\Classes\CLSID\" + Guid);
                    DeleteKey(currentUser32, @"SOFTWARE\Classes\CLSID\" + Guid);
                }
            }
            catch { }
            Log("  已清理 CLSID 注册项");
        }

        /// <summary>
        /// With throwOnMissingSubKey set to false, an absent key is not an error; any other error
        /// is swallowed too.
        /// </summary>
        static void DeleteKey(RegistryKey root, string path) { try { root.DeleteSubKeyTree(path, false); } catch { } }

        /// <summary>
        /// Points UninstallString at the copied exe with /uninstall, and QuietUninstallString adds
        /// /silent, which Main routes to Silent. DisplayVersion becomes, for example, "7.13
        /// (Sw2024)".
        /// </summary>
        void WriteUninstallEntry(string adapter)
        {
            try
            {
                var root = ProgramFilesRoot();
                var unins = Path.Combine(root, "卸载坚石工具箱.exe");
                using (var k = Registry.LocalMachine.CreateSubKey(UninstallKey))
                {
                    if (k == null) return;
                    k.SetValue("DisplayName", "坚石工具箱 for SolidWorks", RegistryValueKind.String);
                    k.SetValue("DisplayVersion", Version.TrimStart('V') + " (" + adapter + ")", RegistryValueKind.String);
                    k.SetValue("Publisher", Publisher, RegistryValueKind.String);
                    k.SetValue("DisplayIcon", Path.Combine(AdapterDir(adapter), "ZalneNix.Sw2024.dll"), RegistryValueKind.String);
                    k.SetValue("InstallLocation", root, RegistryValueKind.String);
                    k.SetValue("UninstallString", "\"" + unins + "\" /uninstall", RegistryValueKind.String);
                    k.SetValue("QuietUninstallString", "\"" + unins + "\" /uninstall /silent", RegistryValueKind.String);
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    k.SetValue("EstimatedSize", EstimateSize(root), RegistryValueKind.DWord);
                }
                Log("  已写入「应用和功能」卸载入口");
            }
            catch (Exception e) { Log("  写卸载入口失败（不影响使用）：" + e.Message); }
        }

        /// <summary>
        /// Sums rounded-down KB per file across all subfolders, so files under 1024 bytes add 0.
        /// Any error returns the total reached so far.
        /// </summary>
        static int EstimateSize(string dir)
        {
            int kb = 0;
            try { if (!Directory.Exists(dir)) return 0; foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) kb += (int)(new FileInfo(f).Length / 1024); }
            catch { }
            return kb;
        }

        void DeleteUninstallEntry()
        {
            // An absent key is not an error; any other failure is ignored without logging.
            try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false); Log("  已清理「应用和功能」卸载入口"); }
            catch { }
        }

        /// <summary>
        /// Works without showing the window: the form is only constructed, and the log is read from
        /// its text box afterwards. Any mode other than "install" runs uninstall.
        /// </summary>
        public static void Silent(string mode)
        {
            var f = new SetupForm();
            if (mode == "install") f.RunInstall(true); else f.RunUninstall(true);
            // 静默时把日志打到 stdout 便于核查
            try { Console.WriteLine(f._log.Text); } catch { }
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "PelvoDex_silent.log"), f._log.Text, new UTF8Encoding(false)); } catch { }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Flags are compared in lower case and a null argument counts as empty. Several flags
            // can combine.
            bool silent = false, uninstall = false, install = false, fromElevate = false, detect = false;
            foreach (var a in args)
            {
                var x = (a ?? "").ToLowerInvariant();
                if (x == "/silent" || x == "/s" || x == "-s" || x == "/q") silent = true;
                if (x == "/uninstall" || x == "/u") uninstall = true;
                if (x == "/install" || x == "/i") install = true;
                if (x == "/elevated") fromElevate = true;
                if (x == "/detect") detect = true;
            }
            // 探测模式：不提权、不装东西，只把「本机 SolidWorks + 环境」写成报告。
            if (detect)
            {
                // The report is written before any elevation check, so /detect works without admin
                // rights.
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "PelvoDex_detect.log"), DetectReport(), new UTF8Encoding(false)); } catch { }
                Environment.ExitCode = 0;
                return;
            }
            // 安装/卸载需要管理员（写 HKLM / RegAsm / 删安装根）：先让 UAC 提权再进真正界面。
            if (!IsAdmin() && !fromElevate && !silent)
            {
                if (TryElevate(args)) { Environment.ExitCode = 0; return; }
                MessageBox.Show("需要管理员权限才能安装。\r\n请在弹窗里点「是」，或右键安装包选「以管理员身份运行」。", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Environment.ExitCode = 4;
                return;
            }
            // /uninstall wins when both /uninstall and /install are given.
            var mode = uninstall ? "uninstall" : (install ? "install" : "");
            // 静默 CLI（/s）
            if (silent && mode != "") { Silent(mode); return; }
            Application.Run(new SetupForm());
        }

        // 用 runas 提权重启自身；调用方收到 true 后直接退出。
        static bool TryElevate(string[] args)
        {
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = Application.ExecutablePath;
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                var sb = new StringBuilder();
                foreach (var a in args) { if (a == null) continue; if (a.ToLowerInvariant() == "/elevated") continue; sb.Append('"').Append(a.Replace("\"", "")).Append("\" "); }
                sb.Append("/elevated");
                psi.Arguments = sb.ToString();
                Process.Start(psi);
                return true;
            }
            catch (Exception) { return false; } // 用户点了「否」（UAC 拒绝）→ 返回 false
        }
    }
}
