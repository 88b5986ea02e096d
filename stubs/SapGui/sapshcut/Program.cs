// Stand-in for the SAP GUI shortcut program (sapshcut.exe): starts SAP Logon if needed and spools its command line
// (-system=/-sysname=/-desc=, -client=, -user=, -pw=, -language= or a connection name), one argument a line, for the running application to open and log on.
using System;
using System.Diagnostics;
using System.IO;

internal static class Program
{
    private static void Main(string[] args)
    {
        var dir = Path.Combine(Path.GetTempPath(), "sapgui-standin", "spool");
        Directory.CreateDirectory(dir);
        var name = DateTime.UtcNow.Ticks + "-" + Guid.NewGuid().ToString("N");
        File.WriteAllLines(Path.Combine(dir, name + ".tmp"), args);
        File.Move(Path.Combine(dir, name + ".tmp"), Path.Combine(dir, name + ".txt"));
        var saplogon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "saplogon.exe");
        // SAP Logon is started with its own standard streams, so a caller reading this program's output is not held open by it.
        if (Process.GetProcessesByName("saplogon").Length == 0 && File.Exists(saplogon))
            Process.Start(new ProcessStartInfo(saplogon) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
    }
}
