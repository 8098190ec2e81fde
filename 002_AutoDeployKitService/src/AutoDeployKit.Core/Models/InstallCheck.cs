/*
 * Holds the settings for detecting an existing install. Type selects which of the other fields
 * Describe reads.
 */
namespace AutoDeployKit.Models;

public sealed class InstallCheck
{
    public InstallCheckType Type { get; set; }
    public string ProductCode { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string MinVersion { get; set; } = "";
    public string RegistryKey { get; set; } = "";
    public string RegistryValueName { get; set; } = "";
    public string RegistryExpectedValue { get; set; } = "";

    /// <summary>
    /// Blank optional fields shorten the text. A FileExists check on C:\App\app.exe with no
    /// MinVersion reads "file C:\App\app.exe exists", and a blank RegistryValueName describes only
    /// the key. Any Type not matched here falls back to the enum name.
    /// </summary>
    public string Describe() => Type switch
    {
        InstallCheckType.MsiProductCode =>
            $"MSI product code {ProductCode} is registered in Uninstall",
        InstallCheckType.FileExists =>
            $"file {FilePath} exists" + (string.IsNullOrWhiteSpace(MinVersion) ? "" : $" with version >= {MinVersion}"),
        InstallCheckType.RegistryValue =>
            string.IsNullOrWhiteSpace(RegistryValueName)
                ? $"registry key {RegistryKey} exists"
                : $"registry value {RegistryKey}\\{RegistryValueName} exists" +
                  (string.IsNullOrWhiteSpace(RegistryExpectedValue) ? "" : $" and equals \"{RegistryExpectedValue}\""),
        _ => Type.ToString(),
    };
}
