/*
 * Tests FileCopier.Run on real temporary folders: a recursive tree copy under each overwrite
 * policy, a flat copy that ignores subfolders, a single file copied into a new folder, and a
 * missing source. Each test instance creates fresh source and destination folders in its field
 * initialisers and deletes both in Dispose.
 */
namespace AutoDeployKit.Tests;

public sealed class FileCopierTests : IDisposable
{
    readonly string _src = Directory.CreateTempSubdirectory("adk-src-").FullName;
    readonly string _dst = Directory.CreateTempSubdirectory("adk-dst-").FullName;

    public void Dispose()
    {
        Directory.Delete(_src, true);
        Directory.Delete(_dst, true);
    }

    /// <summary>
    /// The write time is set after writing, so the IfNewer policy compares times the test controls
    /// rather than the clock at write.
    /// </summary>
    static void Write(string path, string text, DateTime writtenUtc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, writtenUtc);
    }

    [Theory]
    [InlineData(OverwritePolicy.Always, 3, 0, "new-a", "new-b")]
    [InlineData(OverwritePolicy.IfNewer, 2, 1, "new-a", "old-b")]
    [InlineData(OverwritePolicy.Never, 1, 2, "old-a", "old-b")]
    public void Run_CopiesAFolderTree_HonouringThePolicy(OverwritePolicy policy, int copied, int skipped, string a, string b)
    {
        // The destination a.txt is an hour older than the source and b.txt an hour newer, while
        // c.txt is missing. So Always copies all three, IfNewer copies a and c and skips b, and
        // Never copies only c.
        var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        Write(Path.Combine(_src, "a.txt"), "new-a", now);
        Write(Path.Combine(_src, "sub", "b.txt"), "new-b", now);
        Write(Path.Combine(_src, "sub", "deeper", "c.txt"), "c", now);
        Write(Path.Combine(_dst, "app", "a.txt"), "old-a", now.AddHours(-1));        // older than the source
        Write(Path.Combine(_dst, "app", "sub", "b.txt"), "old-b", now.AddHours(1));  // newer than the source
        var target = Path.Combine(_dst, "app");

        // The source is passed wrapped in double quotes, which Run has to strip. FoldersCreated is
        // 1 because app and app\sub already exist and only sub\deeper has to be created.
        var result = FileCopier.Run($"\"{_src}\"", true, target, policy, null, CancellationToken.None);

        Assert.Equal((copied, skipped, 0, 1), (result.Copied, result.Skipped, result.Failed, result.FoldersCreated));
        Assert.Equal(a, File.ReadAllText(Path.Combine(target, "a.txt")));
        Assert.Equal(b, File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
        // A copied file keeps the source file's last write time.
        Assert.Equal(now, File.GetLastWriteTimeUtc(Path.Combine(target, "sub", "deeper", "c.txt")));
    }

    [Fact]
    public void Run_NotRecursive_CopiesTheTopFilesOnly_AndASingleFileIntoANewFolder()
    {
        Write(Path.Combine(_src, "top.txt"), "top", DateTime.UtcNow);
        Write(Path.Combine(_src, "sub", "b.txt"), "b", DateTime.UtcNow);

        // Not recursive, so only top.txt is copied and the sub folder is never created in the
        // target.
        var folder = FileCopier.Run(_src, false, Path.Combine(_dst, "flat"), OverwritePolicy.Always, null, CancellationToken.None);
        var single = FileCopier.Run(Path.Combine(_src, "top.txt"), false, Path.Combine(_dst, "one"), OverwritePolicy.Always, null, CancellationToken.None);

        Assert.Equal(1, folder.Copied);
        Assert.False(Directory.Exists(Path.Combine(_dst, "flat", "sub")));
        // A file as the source copies just that file into the target, creating the one missing
        // folder. Its three bytes of text are counted in Bytes.
        Assert.Equal((1, 1, 3L), (single.Copied, single.FoldersCreated, single.Bytes));
        Assert.True(File.Exists(Path.Combine(_dst, "one", "top.txt")));
    }

    [Fact]
    public void Run_AMissingSource_ThrowsWithAnExplanation()
    {
        var missing = Path.Combine(_src, "nothing-here");

        // A missing source throws SourceReadException instead of returning a result with failures.
        var ex = Assert.Throws<SourceReadException>(() =>
            FileCopier.Run(missing, true, _dst, OverwritePolicy.Always, null, CancellationToken.None));
        Assert.Contains("was not found", ex.Message);
    }
}
