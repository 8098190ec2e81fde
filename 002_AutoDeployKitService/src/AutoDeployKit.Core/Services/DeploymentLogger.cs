using System.Text;

namespace AutoDeployKit.Services;

/// <summary>
/// Accumulates the full deployment transcript and streams a copy to the UI. Long agent payload (EXE content) is
/// accepted for the log file but kept out of the live view so the window stays responsive.
/// </summary>
internal sealed class DeploymentLogger
{
    private readonly IProgress<string>? _progress;
    private readonly StringBuilder _text = new();

    public DeploymentLogger(IProgress<string>? progress) => _progress = progress;

    public void Info(string message)
    {
        // Uses local time, the same stamp format as the live-only messages.
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        _text.AppendLine(line);
        // With a null progress, lines go only to the transcript.
        _progress?.Report(line);
    }

    /// <summary>Record a large block of content in the log file only.</summary>
    public void Block(string title, string content)
    {
        _text.AppendLine();
        _text.AppendLine($"----- BEGIN {title} -----");
        _text.AppendLine(content);
        _text.AppendLine($"----- END {title} -----");
        _text.AppendLine();
        // The live view gets only the title and size. For example, 12345 characters shows as
        // "12,345 characters" with N0 grouping, which depends on the culture.
        _progress?.Report($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title} retrieved ({content.Length:N0} characters, included in the log file).");
    }

    /// <summary>
    /// Writes 78 '=' characters to the transcript only and never reports them to the live view.
    /// </summary>
    public void Separator() => _text.AppendLine(new string('=', 78));

    /// <summary>Show something in the live view only (e.g., install progress) without bloating the log file.</summary>
    public void ScreenOnly(string message)
        => _progress?.Report($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}");

    public string GetText() => _text.ToString();
}
