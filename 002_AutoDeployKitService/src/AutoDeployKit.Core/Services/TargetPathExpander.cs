using System.Text.RegularExpressions;
using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// Destination templates of File Copy packages: %Token%s that the target's own environment fills
/// (see <see cref="TargetEnvironment.Lookup"/>).
/// </summary>
public static class TargetPathExpander
{
    /// <summary>
    /// [^%]+ needs at least one character, so "%%" is not a token. Matching is left to right in
    /// pairs: "%A%B%" yields only "A".
    /// </summary>
    private static readonly Regex Token = new("%([^%]+)%", RegexOptions.Compiled);

    /// <summary>The tokens a destination may use, without the % signs.</summary>
    public static readonly IReadOnlyList<string> SupportedTokens =
    [
        "SystemRoot", "windir", "SystemDrive", "COMPUTERNAME", "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432",
        "CommonProgramFiles", "CommonProgramFiles(x86)", "ProgramData", "ALLUSERSPROFILE", "PUBLIC",
    ];

    /// <summary>Typical values on a 64-bit Windows PC, for previews and validation.</summary>
    private static readonly Dictionary<string, string> Examples = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SystemRoot"] = @"C:\Windows", ["windir"] = @"C:\Windows", ["SystemDrive"] = "C:", ["COMPUTERNAME"] = "PC-042",
        ["ProgramFiles"] = @"C:\Program Files", ["ProgramFiles(x86)"] = @"C:\Program Files (x86)", ["ProgramW6432"] = @"C:\Program Files",
        ["CommonProgramFiles"] = @"C:\Program Files\Common Files", ["CommonProgramFiles(x86)"] = @"C:\Program Files (x86)\Common Files",
        ["ProgramData"] = @"C:\ProgramData", ["ALLUSERSPROFILE"] = @"C:\ProgramData", ["PUBLIC"] = @"C:\Users\Public",
    };

    public static bool HasTokens(string template) => Token.IsMatch(template);

    /// <summary>Null when the template is valid: known tokens only, and a drive-rooted local path once filled.</summary>
    public static string? ValidateTemplate(string template)
    {
        if (string.IsNullOrWhiteSpace(template)) return "Type the destination folder on the target.";
        // Only the first unknown token is reported, and it is checked before the odd-% test.
        var unknown = Token.Matches(template).Select(m => m.Groups[1].Value)
            .FirstOrDefault(t => !SupportedTokens.Contains(t, StringComparer.OrdinalIgnoreCase));
        if (unknown is not null)
            return $"%{unknown}% is not a supported token. Use one of: " + string.Join(", ", SupportedTokens.Select(t => "%" + t + "%")) + ".";
        // A lone % such as "C:\%ProgramFiles\App" matches no token, so only this count catches it.
        if (template.Count(c => c == '%') % 2 != 0) return "A % sign has no closing partner.";
        // The path is judged after filling with the typical values, so "%ProgramFiles%\App" is
        // checked as "C:\Program Files\App".
        if (!LogPathHelper.IsValidTargetPath(PreviewExample(template)))
            return @"The destination must be a full local path on the target, like C:\Tools or %ProgramFiles%\App (no UNC or relative paths).";
        return null;
    }

    /// <summary>The template filled with typical Windows values ("%ProgramFiles%\App" → "C:\Program Files\App");
    /// an unknown token stays as typed, since the preview is shown while the operator types.</summary>
    public static string PreviewExample(string template) => Expand(template, t => Examples.GetValueOrDefault(t) ?? "%" + t + "%");

    /// <summary>Fills every %Token% through <paramref name="lookup"/>; throws when the target does not know a token.</summary>
    public static string Expand(string template, Func<string, string?> lookup) =>
        Token.Replace(template, m => lookup(m.Groups[1].Value)
            ?? throw new DeploymentException(DeploymentStatus.Failed, $"The target has no value for %{m.Groups[1].Value}%."));
}
