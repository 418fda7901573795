/*
 * Locates the machine-wide Pulse data folder and the database and log files in it, and opens that
 * folder to local users. Appends timestamped lines to a size-capped log, and turns numbers, sizes,
 * temperatures, spans and Unix times into display text. Log writes fail silently, so nothing is
 * logged until EnsureDataDir has created the folder.
 */
using System.IO;

namespace Pulse.Core;

public static class Paths
{
    /// <summary>Shared so the tray and UI can read the database while the service writes it.</summary>
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pulse");

    public static string DbFile => Path.Combine(DataDir, "pulse.db");
    public static string LogFile => Path.Combine(DataDir, "pulse.log");

    public static void EnsureDataDir()
    {
        var dir = new DirectoryInfo(DataDir);
        if (!dir.Exists) dir.Create();
        // The tray, the UI and the invoking user need to read and write the database; let local users read and write files here, not delete them.
        try
        {
            // Any failure to read or change the ACL is ignored; the folder is still used with the
            // access it already has.
            var acl = dir.GetAccessControl();
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                System.Security.AccessControl.FileSystemRights.Read | System.Security.AccessControl.FileSystemRights.Write,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            dir.SetAccessControl(acl);
        }
        catch { }
    }
}

public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                // The lock serialises check, delete and append among this process's threads; past
                // about 2 MB the file is deleted and restarted, not trimmed.
                var fi = new FileInfo(Paths.LogFile);
                if (fi.Exists && fi.Length > 2_000_000) fi.Delete(); // keep the log bounded
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}

public static class Fmt
{
    public static string Rate(double? bps) => bps is null || double.IsNaN(bps.Value) ? "–" : Size(bps.Value) + "/s";
    public static string Size(double bytes)
    {
        if (double.IsNaN(bytes)) return "–";
        string[] u = ["B", "KB", "MB", "GB", "TB"]; int i = 0;
        // 1536 bytes divides once to 1.5 and prints 1.5 KB; 157286400 divides twice to 150 and,
        // being at least 100, prints 150 MB.
        while (bytes >= 1024 && i < u.Length - 1) { bytes /= 1024; i++; }
        return bytes.ToString(i == 0 || bytes >= 100 ? "0" : "0.0") + " " + u[i];
    }
    public static string Mb(double? mb) => mb is null || double.IsNaN(mb.Value) ? "–" : Size(mb.Value * 1024 * 1024);
    /// <summary>
    /// 2048 GB prints as 2.00 TB; 150 GB prints as 150 GB.
    /// </summary>
    public static string Gb(double gb) => gb >= 1000 ? (gb / 1024).ToString("0.00") + " TB" : gb.ToString(gb >= 100 ? "0" : "0.0") + " GB";
    public static string Pct(double? v) => v is null || double.IsNaN(v.Value) ? "–" : v.Value.ToString("0") + "%";
    public static string Temp(double? v) => v is null || double.IsNaN(v.Value) ? "–" : v.Value.ToString("0") + " °C";
    /// <summary>
    /// Days come from TotalDays, hours and minutes from the remainder, so 26 h 5 min prints 1d 2h
    /// 5m.
    /// </summary>
    public static string Span(TimeSpan t) => t.TotalDays >= 1 ? $"{(int)t.TotalDays}d {t.Hours}h {t.Minutes}m"
        : t.TotalHours >= 1 ? $"{t.Hours}h {t.Minutes}m" : $"{t.Minutes}m";
    public static string Hours(double h) => h >= 1 ? h.ToString("0.#") + " h" : (h * 60).ToString("0") + " min";
    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
