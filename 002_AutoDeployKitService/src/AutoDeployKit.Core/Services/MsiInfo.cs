using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace AutoDeployKit.Services;

/// <summary>
/// The late-bound Windows Installer reader. Uses late-bound COM via dynamic, so this file names
/// no Windows Installer interop type and needs no reference to one.
/// </summary>
public static class MsiInfo
{
    /// Reads the ProductCode property. Returns null on every failure (missing Installer COM,
    /// database unopenable, no ProductCode row) — the caller decides what null means.
    public static string? TryReadProductCode(string msiPath)
        => TryReadProperty(msiPath, "ProductCode");

    /// The same reader for any Property.
    public static string? TryReadProperty(string msiPath, string property)
    {
        // The name is pasted into the SQL text, so only identifier-like names get this far. Others
        // return null before any COM work.
        if (string.IsNullOrEmpty(property) || !Regex.IsMatch(property, @"^[A-Za-z_][A-Za-z0-9_.]*$"))
            return null;

        dynamic? installer = null, database = null, view = null, record = null;
        try
        {
            var type = Type.GetTypeFromProgID("WindowsInstaller.Installer");
            if (type == null) return null;

            installer = Activator.CreateInstance(type)!;
            database = installer.OpenDatabase(msiPath, 0);   // 0 = read-only
            view = database.OpenView($"SELECT `Value` FROM `Property` WHERE `Property`='{property}'");
            view.Execute(null);
            record = view.Fetch();
            // No row for the property gives null.
            if (record == null) return null;

            var value = (string)record.StringData(1);
            // A value that is only whitespace counts as absent.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch
        {
            return null;   // unreadable / no Installer COM — caller handles null as "unknown"
        }
        finally
        {
            // Every reference is released now, not left for garbage collection, so the package is
            // not held open.
            foreach (var comObject in (object?[])[record, view, database, installer])
                if (comObject != null && Marshal.IsComObject(comObject))
                    Marshal.FinalReleaseComObject(comObject);
        }
    }
}
