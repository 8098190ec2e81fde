/*
 * Copies either one file or a whole folder into a destination folder, keeping the relative layout
 * of sub-folders when recursive. Run cleans the source path, creates the destination folders it
 * needs and sends each file through CopyOne. CopyOne applies the overwrite policy, clears a
 * read-only flag on the existing target, streams the copy and carries over the last-write time.
 * Folder and file errors are caught, counted and logged in one shared FileCopyResult, so the run
 * goes on past them. Cancellation is rethrown, and a source that is neither a file nor a folder
 * throws SourceReadException.
 */
using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// The counts and errors of one file-copy run.
/// </summary>
public sealed class FileCopyResult
{
    public int Copied { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public int FoldersCreated { get; set; }
    public long Bytes { get; set; }

    /// <summary>
    /// Skipped files do not count against success, but folder-creation errors do, because
    /// EnsureFolder also increments Failed.
    /// </summary>
    public bool Success => Failed == 0;

    public string Summary()
    {
        // Example: 1,572,864 bytes is at least 1 MiB and shows as "1.5 MB"; 512,000 bytes shows as
        // "500 KB".
        var size = Bytes >= 1024L * 1024 ? $"{Bytes / (1024d * 1024):N1} MB" : $"{Bytes / 1024d:N0} KB";
        var text = $"Copied {Copied} file(s) ({size}), skipped {Skipped}, {Failed} error(s).";
        if (Errors.Count > 0)
        {
            // Only the first three errors are inlined; with five errors the text ends with "(+2
            // more, see the log)".
            text += " " + string.Join(" ", Errors.Take(3).Select(e => "- " + e))
                  + (Errors.Count > 3 ? $" (+{Errors.Count - 3} more, see the log)" : "");
        }
        return text;
    }

    public List<string> Errors { get; } = new();
}

/// <summary>
/// Copies a file or a folder (optionally with its sub-folders) into a destination folder,
/// honouring the overwrite policy. Per-file errors are counted and logged; only cancellation
/// stops the run.
/// </summary>
public static class FileCopier
{
    /// Last-write times within this window count as the same age (file systems round differently).
    static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(2);

    public static FileCopyResult Run(string source, bool recursive, string destinationFolder,
        OverwritePolicy policy, Action<string>? log, CancellationToken ct)
    {
        source = SourceFile.Clean(source);
        var result = new FileCopyResult();

        if (File.Exists(source))
        {
            EnsureFolder(destinationFolder, result, log);
            // For a single file the destination keeps the source file name, directly inside
            // destinationFolder.
            CopyOne(source, Path.Combine(destinationFolder, Path.GetFileName(source)), policy, result, log, ct);
            return result;
        }

        if (!Directory.Exists(source))
            throw new SourceReadException(SourceFile.Validate(source, "The source file or folder") ?? "The source was not found: " + source);

        EnsureFolder(destinationFolder, result, log);
        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        // Every sub-folder is recreated before any file is copied, so empty source folders also
        // appear in the destination.
        if (recursive)
        {
            foreach (var dir in Directory.EnumerateDirectories(source, "*", option))
            {
                ct.ThrowIfCancellationRequested();
                EnsureFolder(Path.Combine(destinationFolder, Path.GetRelativePath(source, dir)), result, log);
            }
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", option))
        {
            ct.ThrowIfCancellationRequested();
            CopyOne(file, Path.Combine(destinationFolder, Path.GetRelativePath(source, file)), policy, result, log, ct);
        }

        // Nothing was copied, skipped or failed, which also means every EnsureFolder call
        // succeeded.
        if (result.Copied + result.Skipped + result.Failed == 0)
            log?.Invoke("The source folder contains no files" + (recursive ? "." : " (Recursive is off, so sub-folders were not looked at)."));

        return result;
    }

    static void EnsureFolder(string path, FileCopyResult result, Action<string>? log)
    {
        try
        {
            if (Directory.Exists(path)) return;
            Directory.CreateDirectory(path);
            result.FoldersCreated++;
            log?.Invoke("Created folder " + path);
        }
        catch (Exception ex)
        {
            result.Failed++;
            result.Errors.Add("Could not create folder " + path + ": " + ex.Message);
            log?.Invoke("ERROR: could not create folder " + path + ": " + ex.Message);
        }
    }

    static void CopyOne(string src, string dst, OverwritePolicy policy, FileCopyResult result,
        Action<string>? log, CancellationToken ct)
    {
        try
        {
            if (File.Exists(dst))
            {
                if (policy == OverwritePolicy.Never)
                {
                    result.Skipped++;
                    log?.Invoke("Skipped (already exists, policy Never): " + dst);
                    return;
                }

                // Example: a source written at 10:00:01 and a destination at 10:00:00 gives
                // 10:00:01 <= 10:00:02, so it is skipped; the source must be more than two seconds
                // newer to be copied.
                if (policy == OverwritePolicy.IfNewer
                    && File.GetLastWriteTimeUtc(src) <= File.GetLastWriteTimeUtc(dst) + Tolerance)
                {
                    result.Skipped++;
                    log?.Invoke("Skipped (destination is the same age or newer): " + dst);
                    return;
                }

                // The read-only flag is cleared so that overwriting the existing file does not
                // fail with access denied.
                var attributes = File.GetAttributes(dst);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(dst, attributes & ~FileAttributes.ReadOnly);
            }

            // The length is read from the source before copying, and it is added to Bytes only
            // after the copy succeeds.
            var length = new FileInfo(src).Length;
            SourceFile.CopyStreaming(src, dst, null, ct);
            try
            {
                // Copying the source time onto the destination keeps later IfNewer comparisons
                // meaningful.
                File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(src));
            }
            catch
            {
                // the timestamp is cosmetic; the copy itself succeeded
            }

            result.Copied++;
            result.Bytes += length;
            log?.Invoke($"Copied {src} -> {dst} ({length:N0} bytes)");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it ends the whole run instead of being counted as one
            // failed file.
            throw;
        }
        catch (Exception ex)
        {
            result.Failed++;
            var reason = ex is UnauthorizedAccessException ? "access denied" : ex.Message;
            // The error list keeps only the file name, while the log line has both full paths.
            result.Errors.Add(Path.GetFileName(dst) + ": " + reason);
            log?.Invoke($"ERROR: {src} -> {dst}: {reason}");
        }
    }
}
