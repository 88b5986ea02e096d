// Stand-in for SAP Logon (saplogon.exe): a process named saplogon that runs until it is killed.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal static class Program
{
    [DllImport("libc")] private static extern int readlink(string path, byte[] buf, int size);
    [DllImport("libc")] private static extern int link(string oldPath, string newPath);

    private static void Main()
    {
        // Under mono a process is named after the runtime binary. So this first start hard-links the runtime
        // as ".../saplogon", starts this program again through that name (with its own standard streams,
        // so nobody reading the caller's output waits for it) and ends: the process named saplogon runs on.
        if (Environment.OSVersion.Platform == PlatformID.Unix && Environment.GetEnvironmentVariable("SAPLOGON_STANDIN") == null)
        {
            var buf = new byte[4096];
            var runtime = Encoding.UTF8.GetString(buf, 0, readlink("/proc/self/exe", buf, buf.Length));
            var named = Path.Combine(Path.GetTempPath(), "sapgui-standin", "saplogon");
            Directory.CreateDirectory(Path.GetDirectoryName(named));
            if (!File.Exists(named)) link(runtime, named);
            var start = new ProcessStartInfo(named, "\"" + typeof(Program).Assembly.Location + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            start.EnvironmentVariables["SAPLOGON_STANDIN"] = "1";
            Process.Start(start);
            return;
        }
        Thread.Sleep(Timeout.Infinite);
    }
}
