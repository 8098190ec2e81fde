using System.Text.RegularExpressions;

namespace AutoDeployKit.Services;

/// <summary>
/// The default-log-path rule and target-path validation. Pure, no I/O, so the behaviour is
/// unit-testable without a target.
/// </summary>
public static class LogPathHelper
{
    public const string DefaultFolder = @"C:\Windows\Temp\AutoDeployKit";

    /// Example: C:\Windows\Temp\AutoDeployKit\SQLServer2019-Install-20260611-093012.log
    public static string DefaultLogPath(string packageFileName, DateTime now)
        => $@"{DefaultFolder}\{SafeBaseName(packageFileName)}-{now:yyyyMMdd-HHmmss}.log";

    /// A LOCAL drive-rooted absolute path. UNC, relative and drive-relative paths are rejected.
    public static bool IsValidTargetPath(string path)
    {
        var p = path.Trim();
        // The shortest accepted path is "C:\x" (four characters). "C:" and "C:\" alone are
        // rejected.
        if (p.Length < 4 || !char.IsLetter(p[0]) || p[1] != ':' || (p[2] != '\\' && p[2] != '/'))
            return false;   // not drive-rooted (UNC, relative, drive-relative)
        return p.IndexOfAny(new[] { '<', '>', '"', '|', '?', '*' }) < 0;   // no forbidden characters or wildcards
    }

    /// Given what the operator typed in the log box (blank / a folder / a file name / a full
    /// path), returns the full target path to use. A trailing separator or a bare name without an
    /// extension is treated as a FOLDER, so the filename defaults to {Package}-{timestamp}.log.
    public static string ResolveLogPath(string input, string packageFileName, DateTime now)
    {
        // Slashes become backslashes, so the last-segment split below sees every separator.
        var p = input.Trim().Trim('"').Replace('/', '\\');
        if (p.Length == 0)
            return DefaultLogPath(packageFileName, now);

        var lastSegment = p[(p.LastIndexOf('\\') + 1)..];
        // A last segment with a dot counts as a file. "C:\Logs\v1.2" has the extension ".2" and is
        // used as the file name.
        var isFolder = p.EndsWith('\\') || Path.GetExtension(lastSegment).Length == 0;
        return isFolder
            ? $@"{p.TrimEnd('\\')}\{SafeBaseName(packageFileName)}-{now:yyyyMMdd-HHmmss}.log"
            : p;
    }

    /// The MSI verbose-log path, derived from the chosen transcript path by suffixing "-msi" on
    /// the file name so the two logs never share a file.
    /// Example: ...\Install-...-093012.log -> ...\Install-...-093012-msi.log
    public static string MsiLogPath(string logPath)
    {
        var slash = logPath.LastIndexOf('\\');
        // The path must contain a backslash. With none, slash is -1 and the range throws.
        var folder = logPath[..slash];
        var fileName = logPath[(slash + 1)..];
        var ext = Path.GetExtension(fileName);
        // A name without an extension gets ".log": C:\L\run -> C:\L\run-msi.log.
        if (ext.Length == 0) ext = ".log";
        var baseName = ext.Length > 0 && fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase)
            ? fileName[..^ext.Length]
            : fileName;
        return $@"{folder}\{baseName}-msi{ext}";
    }

    /// The folder part of a full path.
    public static string FolderOf(string path) => path[..path.LastIndexOf('\\')];

    /// The DRIVE LETTER part of a validated target path ("C:\..." -> 'C').
    public static char DriveLetter(string path) => char.ToUpperInvariant(path.Trim()[0]);

    /// The DELIVERY path for a target path: C:\X\Y -> \\host\C$\X\Y.
    public static string ToUncPath(string host, string path)
    {
        var p = path.Trim().Replace('/', '\\');
        // p[2..] keeps the leading backslash and the drive letter is upper-cased, so c:\X ->
        // \\host\C$\X.
        return $@"\\{host}\{DriveLetter(p)}$" + p[2..];
    }

    /// The package name can contain spaces and dots; scrub anything risky out of the prefilled
    /// file-name portion so the resulting log name is a safe single path segment.
    static string SafeBaseName(string packageFileName)
    {
        var bare = Path.GetFileNameWithoutExtension(packageFileName);
        // "SQL Server 2019.msi" -> "SQL_Server_2019".
        var safe = Regex.Replace(bare, @"[^A-Za-z0-9._-]", "_");
        // A name that is only an extension, such as ".msi", leaves nothing behind, so "install" is
        // used instead.
        return safe.Length == 0 ? "install" : safe;
    }
}
