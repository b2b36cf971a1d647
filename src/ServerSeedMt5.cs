using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// MT5 便携包：种子服务器列表（servers.dat）。
/// 说明：未登录账号前，软件可能只在 Config、不在 Terminal\&lt;哈希&gt;\config。
/// </summary>
internal static class ServerSeedMt5
{
    public static string NormalizeInstallPath(string installDir)
    {
        // Empty or blank paths are rejected here because GetFullPath would otherwise resolve them
        // against the working directory.
        if (string.IsNullOrWhiteSpace(installDir))
            throw new ArgumentException(nameof(installDir));
        // Trailing separators are trimmed first so "C:\MT5\" and "C:\MT5" normalize to the same
        // path and therefore the same hash.
        return Path.GetFullPath(installDir.TrimEnd('\\', '/'));
    }

    /// <summary>
    /// 与 Terminal 下按安装路径建目录的 32 位大写十六进制名一致（在 UTF-16LE 上计算 MD5）。
    /// </summary>
    public static string ComputeTerminalHash(string installDir)
    {
        // Upper-casing before hashing makes paths that differ only in letter case map to the same
        // folder name.
        string s = NormalizeInstallPath(installDir).ToUpperInvariant();
        // Encoding.Unicode is UTF-16LE, so each character adds two bytes to the MD5 input.
        byte[] utf16 = Encoding.Unicode.GetBytes(s);
        using (MD5 md5 = MD5.Create())
        {
            byte[] hash = md5.ComputeHash(utf16);
            var sb = new StringBuilder(hash.Length * 2);
            // MD5 yields 16 bytes, so "X2" per byte gives exactly 32 upper-case hex characters.
            foreach (byte b in hash) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }

    public static string GetRoamingTerminalDir(string installDir)
    {
        string hash = ComputeTerminalHash(installDir);
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MetaQuotes", "Terminal", hash);
    }

    public static void WriteOriginTxt(string roamingTerminalDir, string installDir)
    {
        Directory.CreateDirectory(roamingTerminalDir);
        string path = Path.Combine(roamingTerminalDir, "origin.txt");
        // The file holds the normalized install path plus a newline, written as UTF-16LE like the
        // hash input, so characters outside ASCII are kept.
        File.WriteAllText(path, NormalizeInstallPath(installDir) + Environment.NewLine, Encoding.Unicode);
    }

    /// <summary>
    /// 把种子 servers.dat 复制到安装目录下的 Config（第一次启动前易被读取）与
    /// 漫游 Terminal\&lt;哈希&gt;\config。
    /// </summary>
    public static void ApplyServersDat(
        string installDir,
        string serversDatPath,
        bool force = true)
    {
        installDir = NormalizeInstallPath(installDir);
        if (!File.Exists(serversDatPath))
            throw new FileNotFoundException("servers.dat missing", serversDatPath);

        string configDir = Path.Combine(installDir, "Config");
        Directory.CreateDirectory(configDir);
        var roaming = GetRoamingTerminalDir(installDir);
        string roamingConfig = Path.Combine(roaming, "config");
        Directory.CreateDirectory(roamingConfig);
        // origin.txt is written before the copies, so it exists even if a later copy throws.
        WriteOriginTxt(roaming, installDir);

        // Always refresh on start so server list matches the bundled pack (and stale users get updated).
        File.Copy(serversDatPath, Path.Combine(configDir, "servers.dat"), overwrite: true);
        // Both copies overwrite unconditionally; the force argument does not change this.
        File.Copy(serversDatPath, Path.Combine(roamingConfig, "servers.dat"), overwrite: true);
    }
}
