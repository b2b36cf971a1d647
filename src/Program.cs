/*
 * Starts terminal64.exe in portable mode from the launcher's own folder, after seeding the server
 * list: server-pack\servers.dat is restored from Config\servers.dat when missing, then copied by
 * ServerSeedMt5 into Config and the roaming Terminal folder. Any exception shows an error box and
 * returns 1; success returns 0 without waiting for the terminal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class LauncherMt5Program
{
    [STAThread]
    private static int Main()
    {
        try
        {
            // 带 /portable 启动 MT5
            string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string terminalExe = Path.Combine(installDir, "terminal64.exe");
            // Without the terminal nothing is copied and the exit code is 1.
            if (!File.Exists(terminalExe))
            {
                MessageBox.Show(
                    "还没有装好交易软件，请先运行安装包。",
                    "提示",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return 1;
            }

            string serversDat = Path.Combine(installDir, "server-pack", "servers.dat");
            if (!File.Exists(serversDat))
            {
                string configDat = Path.Combine(installDir, "Config", "servers.dat");
                if (File.Exists(configDat))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(serversDat));
                    File.Copy(configDat, serversDat, overwrite: true);
                }
            }

            // Checked again because neither copy may exist; ApplyServersDat throws when the file
            // is missing, and the launch still goes ahead without a seed.
            if (File.Exists(serversDat))
                ServerSeedMt5.ApplyServersDat(installDir, serversDat, force: true);

            var psi = new ProcessStartInfo
            {
                FileName = terminalExe,
                Arguments = "/portable",
                WorkingDirectory = installDir,
                UseShellExecute = true,
            };
            Process.Start(psi);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "打不开交易软件，请重试。\n\n" + ex.Message,
                "提示",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }
}
