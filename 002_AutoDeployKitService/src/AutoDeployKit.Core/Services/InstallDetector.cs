using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// Post-Install Verification: did the installer it ran actually install the software?
///
/// Every check reads the TARGET's registry and file system through the WMI executor, never the
/// operator's workstation: a product code registered on the engineer's own PC says nothing about
/// whether the managed server got any of it.
/// </summary>
internal static class InstallDetector
{
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    const string UninstallKeyWow = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    /// Returns (true = looks installed / false = confirmed NOT installed), with the evidence.
    /// Throws if the target can't be checked — the caller decides whether that's Blocked or Failed.
    public static (bool Found, string Detail) Check(WmiRemoteExecutor wmi, InstallCheck check)
    {
        // An unknown check type throws rather than reporting "not installed".
        return check.Type switch
        {
            InstallCheckType.MsiProductCode => CheckProductCode(wmi, check.ProductCode),
            InstallCheckType.FileExists => CheckFile(wmi, check),
            InstallCheckType.RegistryValue => CheckRegistry(wmi, check),
            _ => throw new ArgumentOutOfRangeException(nameof(check))
        };
    }

    static (bool, string) CheckProductCode(WmiRemoteExecutor wmi, string productCode)
    {
        var registry = wmi.OpenRegistry(64);   // product codes are HKLM / 64-bit — never a user's HKCU
        // Both the native and the WOW6432Node Uninstall keys are searched, and the first hit wins.
        foreach (var uninstallKey in new[] { UninstallKey, UninstallKeyWow })
        {
            var key = $@"{uninstallKey}\{productCode}";
            if (!registry.KeyExists(key)) continue;

            // Beyond key-exists, surface the DisplayName and DisplayVersion so the evidence shows
            // which product and version is registered.
            var name = registry.GetValueAsString(key, "DisplayName");
            var version = registry.GetValueAsString(key, "DisplayVersion");
            // The detail is empty without a DisplayName. The version appears only alongside a
            // name, e.g. " (name 1.2)".
            var detail = string.IsNullOrEmpty(name)
                ? ""
                : $" ({name}{(string.IsNullOrEmpty(version) ? "" : " " + version)})";
            return (true, $"Found HKLM\\{key}{detail}.");
        }

        return (false, $@"Product code {productCode} is not registered in the Uninstall keys (HKLM, 64-bit and WOW6432Node).");
    }

    static (bool, string) CheckFile(WmiRemoteExecutor wmi, InstallCheck check)
    {
        var (exists, version) = wmi.GetFileInfo(check.FilePath);
        if (!exists)
            return (false, $"File not found: {check.FilePath}");

        // With no minimum version set, the file existing is enough.
        if (string.IsNullOrWhiteSpace(check.MinVersion))
            return (true, $"File exists: {check.FilePath}" + (string.IsNullOrEmpty(version) ? "" : $" (version {version})"));

        // An unreadable version counts as not confirmed rather than passing.
        if (!TryParseVersion(version, out var have))
            return (false, $"File exists but its version could not be read ('{version}'), so the minimum version {check.MinVersion} is not confirmed.");

        TryParseVersion(check.MinVersion, out var need);
        // Comparison is numeric, so 10.0 beats 9.5. Missing parts rank lower: 16.0 < 16.0.1000.6.
        return have >= need
            ? (true, $"File version {have} meets the minimum {need}: {check.FilePath}")
            : (false, $"File version {have} is older than the required {need}: {check.FilePath}");
    }

    static (bool, string) CheckRegistry(WmiRemoteExecutor wmi, InstallCheck check)
    {
        var key = NormalizeRegistryKey(check.RegistryKey);
        var registry = wmi.OpenRegistry(64);

        // A blank value name means only the key itself is checked.
        if (string.IsNullOrWhiteSpace(check.RegistryValueName))
        {
            return registry.KeyExists(key)
                ? (true, $@"Registry key exists: HKLM\{key}")
                : (false, $@"Registry key not found: HKLM\{key}");
        }

        var actual = registry.GetValueAsString(key, check.RegistryValueName);
        // Null here means the value is absent.
        if (actual == null)
            return (false, $@"Registry value not found: HKLM\{key}\{check.RegistryValueName}");

        // A blank expected value means presence alone passes.
        if (string.IsNullOrWhiteSpace(check.RegistryExpectedValue))
            return (true, $@"Registry value exists: HKLM\{key}\{check.RegistryValueName} = {actual}");

        // Values compare as trimmed, case-insensitive text, so "Yes " matches "yes" but "01" does
        // not match "1".
        return string.Equals(actual.Trim(), check.RegistryExpectedValue.Trim(), StringComparison.OrdinalIgnoreCase)
            ? (true, $@"Registry value matches: HKLM\{key}\{check.RegistryValueName} = {actual}")
            : (false, $@"Registry value is '{actual}', expected '{check.RegistryExpectedValue}': HKLM\{key}\{check.RegistryValueName}");
    }

    /// Strips the HKLM\ / HKEY_LOCAL_MACHINE\ prefix, returning the path below the hive root.
    public static string NormalizeRegistryKey(string key)
    {
        // Surrounding spaces and backslashes go first, so "\HKLM\SOFTWARE\X\" yields "SOFTWARE\X".
        // Any other hive throws.
        var m = Regex.Match(key.Trim().Trim('\\'), @"^(HKLM|HKEY_LOCAL_MACHINE)\\(?<rest>.+)$", RegexOptions.IgnoreCase);
        if (!m.Success)
            throw new ArgumentException(@"Registry key must start with HKLM\ (HKEY_LOCAL_MACHINE\).");

        return m.Groups["rest"].Value;
    }

    /// Extracts the dotted numeric version out of a string such as "16.0.1000.6" / "v15" / "14.0".
    public static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(text)) return false;

        var m = Regex.Match(text, @"\d+(\.\d+){0,3}");
        if (!m.Success) return false;

        // Version.TryParse needs two parts, so "v15" becomes "15.0".
        var v = m.Value.Contains('.') ? m.Value : m.Value + ".0";
        // A part too large for an int fails here and returns false.
        return Version.TryParse(v, out version!);
    }
}
