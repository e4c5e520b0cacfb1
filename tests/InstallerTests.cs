/*
 * Runs the installer end to end through the bash stub on a throwaway host folder, then checks the
 * folder and the file-based registry store it leaves behind. Run is the single entry point: it
 * starts the stub with environment variables that choose the host, the SolidWorks years laid out,
 * the .NET release, and the executable and user. Key and Value turn a registry path into its
 * folder and read one value from that folder's values.xml. The tests cover detection, install,
 * repair by reinstalling, the copied uninstaller, and installs that are refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ZalneNix.Setup.Tests
{
    // Each test runs the built installer as its users do, through stubs/winhost on a host folder of
    // its own, and reads what it left in that folder and in the registry store on disk.
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// The add-in's CLSID, which the tests expect under AddIns, AddInsStartup and
        /// Classes\CLSID.
        /// </summary>
        const string Guid = "{6D2A17F4-8B3C-4F71-9C2E-1A2B3C4D5E01}";
        static readonly string Repo = FindRepo();
        /// <summary>
        /// Each test gets a new instance, so each test also gets a fresh host folder that Dispose
        /// removes.
        /// </summary>
        readonly string _host = Path.Combine(Path.GetTempPath(), "winhost-" + System.Guid.NewGuid().ToString("N"));

        string ProgramFiles => Path.Combine(_host, "Program Files");
        string Root => Path.Combine(ProgramFiles, "ZalneNix");
        string Uninstaller => Path.Combine(Root, "卸载坚石工具箱.exe");

        /// <summary>
        /// Failures are swallowed, for example when a test never ran the stub and so never created
        /// the folder.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_host, true); } catch { } }

        static string FindRepo()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "winhost"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        (int Exit, string Out) Run(string args, string years = "", string release = "528040", string exe = null, string user = null)
        {
            // The stub path is quoted, but args are appended as they are, so bash splits them into
            // separate words.
            var psi = new ProcessStartInfo("bash", "\"" + Path.Combine(Repo, "stubs", "winhost") + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            psi.EnvironmentVariables["WINHOST"] = _host;
            psi.EnvironmentVariables["SW_YEARS"] = years;
            // An empty release reproduces a machine with no .NET 4.8 Release value (see
            // RejectedInstallsChangeNothing).
            psi.EnvironmentVariables["NET48_RELEASE"] = release;
            // SETUP_EXE and SETUP_USER are set only when given, so otherwise the stub's own
            // defaults apply.
            if (exe != null) psi.EnvironmentVariables["SETUP_EXE"] = exe;
            if (user != null) psi.EnvironmentVariables["SETUP_USER"] = user;
            using (var p = Process.Start(psi))
            {
                // Stderr is drained asynchronously while stdout is read, so neither pipe can fill
                // up and stall the child. The returned text is stdout followed by stderr.
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output + err.Result);
            }
        }

        // A registry key's folder in the host's store: HKLM under registry/, HKCU under the home folder.
        string Key(string hive, string path)
        {
            // Any hive other than "HKLM" maps to the CurrentUser store.
            var store = hive == "HKLM" ? Path.Combine(_host, "registry", "LocalMachine") : Path.Combine(_host, "home", ".mono", "registry", "CurrentUser");
            // Lowercases the path and turns backslashes into slashes, e.g.
            // SOFTWARE\SolidWorks\AddIns\{6D2A…} becomes software/solidworks/addins/{6d2a…}.
            return Path.Combine(store, path.ToLowerInvariant().Replace('\\', '/'));
        }

        string Value(string hive, string path, string name)
        {
            // Returns null when the key has no values.xml. The name "" selects the default value,
            // and the first match wins.
            var file = Path.Combine(Key(hive, path), "values.xml");
            if (!File.Exists(file)) return null;
            return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        string Install(string years = "2022 2024")
        {
            var r = Run("/install /silent", years);
            // On failure, the installer's combined output becomes the assertion message.
            Assert.True(r.Exit == 0, r.Out);
            return r.Out;
        }

        [Fact]
        public void DetectListsEachSolidWorksWithItsAdapter()
        {
            // This run matters only for laying out the three installs; its exit code is not
            // checked.
            Run("/detect", "2011 2022 2024");
            // 2022 moves out of the standard roots and is then found only through its Setup key.
            var moved = Path.Combine(_host, "D", "SW2022");
            Directory.CreateDirectory(Path.GetDirectoryName(moved));
            Directory.Move(Path.Combine(ProgramFiles, "SOLIDWORKS Corp", "SOLIDWORKS 2022"), moved);
            var setup = Key("HKLM", @"SOFTWARE\SolidWorks\SOLIDWORKS 2022\Setup");
            Directory.CreateDirectory(setup);
            // The folder is stored with a trailing backslash.
            new XElement("values", new XElement("value", new XAttribute("name", "SolidWorks Folder"), new XAttribute("type", "string"), moved + "\\"))
                .Save(Path.Combine(setup, "values.xml"));

            // No years are passed, so this run must rely on the installs already in the host.
            Assert.Equal(0, Run("/detect").Exit);
            var lines = File.ReadAllLines(Path.Combine(_host, "Temp", "PelvoDex_detect.log"));
            // Majors follow the year minus 1992 (2022→30, 2024→32), while 2011 is expected to
            // appear as SW19 with major 19.
            Assert.Contains(lines, l => l.StartsWith("SW2022（major 30）→ " + Path.Combine(moved, "SLDWORKS.exe")) && l.EndsWith("适配层：Sw2016Plus"));
            Assert.Contains(lines, l => l.StartsWith("SW2024（major 32）") && l.EndsWith("适配层：Sw2024"));
            Assert.Contains(lines, l => l.StartsWith("SW19（major 19）") && l.EndsWith("适配层：不支持"));
        }

        [Fact]
        public void InstallLaysTheNewestAdapterAndRegistersIt()
        {
            var output = Install();
            Assert.True(File.Exists(Path.Combine(Root, "Sw2024", "ZalneNix.Sw2024.dll")));
            // With both 2022 and 2024 present, only the newest adapter's folder is laid.
            Assert.False(Directory.Exists(Path.Combine(Root, "Sw2016Plus")));
            foreach (var hive in new[] { "HKLM", "HKCU" })
                foreach (var key in new[] { "AddIns", "AddInsStartup" })
                {
                    Assert.Equal("1", Value(hive, @"SOFTWARE\SolidWorks\" + key + @"\" + Guid, ""));
                    Assert.Equal("坚石工具箱", Value(hive, @"SOFTWARE\SolidWorks\" + key + @"\" + Guid, "Title"));
                }
            Assert.Equal("ZalneNix.Sw2024.AddIn", Value("HKLM", @"SOFTWARE\Classes\CLSID\" + Guid + @"\InprocServer32", "Class"));
            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalneNix";
            // The adapter name is carried in parentheses after the version.
            Assert.Equal("7.13 (Sw2024)", Value("HKLM", uninstall, "DisplayVersion"));
            Assert.Equal("\"" + Uninstaller + "\" /uninstall", Value("HKLM", uninstall, "UninstallString"));
            Assert.True(File.Exists(Uninstaller));
            Assert.Contains("=== 安装完成 ===", output);
            Assert.Contains("=== 安装完成 ===", File.ReadAllText(Path.Combine(_host, "Temp", "PelvoDex_silent.log")));
        }

        [Fact]
        public void RepairMovesToTheAdapterOfTheSolidWorksLeft()
        {
            Install();
            Directory.Delete(Path.Combine(ProgramFiles, "SOLIDWORKS Corp", "SOLIDWORKS 2024"), true);
            // Reinstalling with no new years leaves only 2022, so the installer must switch to
            // Sw2016Plus. The DLL keeps its Sw2024 file name inside that folder.
            Install("");
            Assert.True(File.Exists(Path.Combine(Root, "Sw2016Plus", "ZalneNix.Sw2024.dll")));
            Assert.False(Directory.Exists(Path.Combine(Root, "Sw2024")));
            Assert.Contains("Sw2016Plus", Value("HKLM", @"SOFTWARE\Classes\CLSID\" + Guid + @"\InprocServer32", "CodeBase"));
        }

        [Fact]
        public void CopiedUninstallerRemovesFilesAndKeys()
        {
            Install();
            // A user who is not admin is refused before anything is removed.
            var refused = Run("/uninstall /silent", exe: Uninstaller, user: "nobody");
            // Exit 4 is the refusal code; the file check proves that nothing was removed.
            Assert.True(refused.Exit == 4, refused.Out);
            Assert.True(File.Exists(Path.Combine(Root, "Sw2024", "ZalneNix.Sw2024.dll")));

            // Runs the uninstaller copied under Root, which must remove the whole Root folder,
            // itself included.
            var r = Run("/uninstall /silent", exe: Uninstaller);
            Assert.True(r.Exit == 0, r.Out);
            Assert.False(Directory.Exists(Root));
            foreach (var hive in new[] { "HKLM", "HKCU" })
                foreach (var key in new[] { "AddIns", "AddInsStartup" })
                    Assert.False(Directory.Exists(Key(hive, @"SOFTWARE\SolidWorks\" + key + @"\" + Guid)));
            Assert.False(Directory.Exists(Key("HKLM", @"SOFTWARE\Classes\CLSID\" + Guid)));
            Assert.False(Directory.Exists(Key("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalneNix")));
        }

        [Fact]
        public void RejectedInstallsChangeNothing()
        {
            // No .NET 4.8 Release value: exit 2, and nothing written to Program Files or the registry.
            Assert.Equal(2, Run("/install /silent", "2024", release: "").Exit);
            // The host's only Program Files folder is the SolidWorks one the stub laid, which
            // shows the installer created nothing there.
            Assert.Equal(new[] { "SOLIDWORKS Corp" }, Directory.GetDirectories(ProgramFiles).Select(Path.GetFileName));
            Assert.Empty(Directory.GetFiles(_host, "values.xml", SearchOption.AllDirectories));

            // Only SolidWorks of major 19, which no adapter supports: exit 3.
            Directory.Delete(_host, true);
            Assert.Equal(3, Run("/install /silent", "2011").Exit);
            Assert.Equal(new[] { "SOLIDWORKS Corp" }, Directory.GetDirectories(ProgramFiles).Select(Path.GetFileName));
        }
    }
}
