// Stand-in for the .NET Framework's RegAsm.exe, which Windows has and this machine does not.
// Called as `RegAsm.exe [/u] [/codebase] [/nologo] "<dll>"`, it loads the assembly and, for each
// public COM-visible class with a Guid, writes (or with /u deletes) its key under
// HKLM\SOFTWARE\Classes\CLSID in the registry that this process sees.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

static class RegAsm
{
    static int Main(string[] args)
    {
        var switches = new[] { "/u", "/codebase", "/nologo" };
        bool unregister = args.Contains("/u", StringComparer.OrdinalIgnoreCase);
        bool codebase = args.Contains("/codebase", StringComparer.OrdinalIgnoreCase);
        // The assembly is the last argument that is not a switch; on Linux its path starts with '/' too.
        var dll = args.LastOrDefault(a => !switches.Contains(a, StringComparer.OrdinalIgnoreCase));
        if (dll == null || !File.Exists(dll)) { Console.Error.WriteLine("RegAsm : error : unable to locate input assembly '" + dll + "'"); return 2; }
        Assembly asm;
        try { asm = Assembly.LoadFrom(Path.GetFullPath(dll)); }
        catch (Exception e) { Console.Error.WriteLine("RegAsm : error : " + e.Message); return 2; }
        foreach (var t in asm.GetExportedTypes())
        {
            if (!t.IsClass || t.IsAbstract || !ComVisible(t) || t.GetCustomAttribute<GuidAttribute>() == null) continue;
            var key = @"SOFTWARE\Classes\CLSID\{" + t.GUID.ToString().ToUpperInvariant() + "}";
            if (unregister)
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
                Console.WriteLine("Unregistered " + t.FullName + " " + key);
                continue;
            }
            using (var k = Registry.LocalMachine.CreateSubKey(key))
            using (var s = k.CreateSubKey("InprocServer32"))
            {
                k.SetValue("", t.FullName);
                s.SetValue("", "mscoree.dll");
                s.SetValue("Class", t.FullName);
                s.SetValue("Assembly", asm.FullName);
                if (codebase) s.SetValue("CodeBase", new Uri(asm.Location).AbsoluteUri);
            }
            Console.WriteLine("Registered " + t.FullName + " " + key);
        }
        return 0;
    }

    // COM visibility as the class, else its assembly, says it; visible when neither says.
    static bool ComVisible(Type t)
    {
        var a = t.GetCustomAttribute<ComVisibleAttribute>() ?? t.Assembly.GetCustomAttribute<ComVisibleAttribute>();
        return a == null || a.Value;
    }
}
