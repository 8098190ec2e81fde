namespace AutoDeployKit.Services;

/// <summary>
/// Reads the operator's source package, which usually sits on a network share, and turns read
/// failures into explanations the operator can act on. A broken share surfaces as an error on the
/// next read rather than as a half-staged package.
/// </summary>
public static class SourceFile
{
    /// <summary>Is this a network (UNC) path rather than a local one?</summary>
    public static bool IsUnc(string path) => path.TrimStart().StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>
    /// The path exactly as it is held: only surrounding whitespace and quotes go; nothing else is
    /// normalised.
    /// </summary>
    public static string Clean(string? path) => (path ?? "").Trim().Trim('"').Trim();

    /// <summary>
    /// Checks a source path can actually be read — and gives an explanation the operator can act on
    /// when it cannot, rather than the raw exception text. Null if fine, otherwise the operator-facing
    /// explanation. The path is opened the same way the staging opens it, so a network share that has
    /// gone away, cannot be reached, needs a sign-in, or refuses this account shows up here.
    /// </summary>
    public static string? Validate(string? path, string what)
    {
        if (string.IsNullOrWhiteSpace(path)) return $"{what}: no file chosen.";
        string asAccount = $"{Environment.UserDomainName}\\{Environment.UserName}";
        bool unc = IsUnc(path);
        // The open allows others to write or delete, so a source held open elsewhere is not
        // refused here.
        try
        {
            // Open it the way the staging open does, so this reports the same share problem the job would.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return null;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // These two exception types derive from IOException, so their handler must stay ahead
            // of the IOException one.
            return unc
                ? $"{what} was not found: {path}\n\nCheck the server and share name, and that this PC can reach the network share (try opening it in File Explorer)."
                : $"{what} was not found: {path}";
        }
        catch (UnauthorizedAccessException)
        {
            return unc
                ? $"{what} cannot be read: {path}\n\nAccess denied on the network share. This PC reads it as {asAccount}; ask for read permission on the share, or copy the file to a folder you can read."
                : $"{what} cannot be read (access denied): {path}";
        }
        catch (IOException ex)
        {
            return unc
                ? $"{what} cannot be read: {path}\n\nThe network share may be offline, unreachable from this PC, or require a sign-in ({ex.Message})."
                : $"{what} cannot be read: {path} ({ex.Message})";
        }
        catch (Exception ex)
        {
            return $"{what} cannot be read: {path} ({ex.Message})";
        }
    }

    /// <summary>
    /// Copies from the source to <paramref name="destination"/> through one read handle held open for
    /// the whole transfer. Progress is reported as a percentage each time the copy reaches a new
    /// 10% step of the source's length.
    /// </summary>
    public static void CopyStreaming(string source, string destination, Action<int>? percentProgress, CancellationToken ct)
    {
        FileStream input;
        try
        {
            // On failure the path is opened a second time through Validate, only to build the
            // operator's explanation.
            input = new FileStream(source, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 1 << 20, FileOptions.SequentialScan);
        }
        catch (Exception ex)
        {
            // Say why the source can't be opened, as the operator-facing message; fall back to the
            // raw error text when no explanation applies.
            throw new SourceReadException(Validate(source, "The source file") ?? ex.Message);
        }

        // The open sits outside the using so its failure can be rethrown with an explanation;
        // disposal still covers both streams.
        using (input)
        using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 1 << 20))
        {
            var buffer = new byte[1 << 20];
            long total = input.Length;
            long copied = 0;
            int lastPct = -1;

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                int n;
                try
                {
                    n = input.Read(buffer, 0, buffer.Length);
                }
                catch (IOException ex)
                {
                    // Share dropped mid-transfer: report it as such instead of a bare IOException.
                    throw new SourceReadException("Lost the connection to the source file while copying " + source + ": " + ex.Message);
                }
                if (n == 0) break;

                output.Write(buffer, 0, n);
                copied += n;

                // An empty source has length 0, so it gets no progress reports and no division by
                // zero.
                if (percentProgress != null && total > 0)
                {
                    // The percentage is taken against the length read at open, so a source that
                    // grows during the copy can report above 100.
                    int pct = (int)(copied * 100 / total);
                    // C# integer division truncates toward zero, so -1 / 10 is 0 and the first
                    // callback comes only at 10%. With 1000 bytes total, 250 copied gives 25,
                    // which is step 2, so 20% and 30% each report once.
                    if (pct / 10 != lastPct / 10)      // a new 10% step
                    {
                        lastPct = pct;
                        percentProgress(pct);
                    }
                }
            }
        }
    }
}

/// <summary>Reading the source package failed; the message is meant for the operator.</summary>
public sealed class SourceReadException : IOException
{
    /// <summary>
    /// It derives from IOException, so existing IOException handlers still catch it.
    /// </summary>
    public SourceReadException(string message) : base(message) { }
}
