using System.IO;

namespace AutoDeployKit.Services;

/// <summary>
/// Helpers for the package library's folder tree. A folder's address is just its names joined by / from the top level: the empty string is the top level, "AutoDeployKit" is a folder, "AutoDeployKit/Drivers" is a folder inside it. Folders have no other data attached (no credentials, no target), so the string is the whole story.
/// </summary>
public static class PackageFolder
{
    /// <summary>The separator between a folder chain's names.</summary>
    public const char Separator = '/';

    /// <summary>Normalised form of a folder path: trimmed segments, backslashes turned into <see cref="Separator"/>, empty segments dropped, each segment validated as a legal file/directory name. Throws <see cref="ArgumentException"/> for a path with a "."/".." segment or a segment holding special characters.</summary>
    public static string Normalize(string? path)
    {
        // Null, empty or whitespace-only means the top level.
        if (string.IsNullOrWhiteSpace(path)) return "";
        var segments = path.Replace('\\', Separator)
                           .Split(Separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Runs after empty segments are dropped and trimmed, so " a \\ b // c " becomes "a/b/c"
        // instead of failing.
        if (segments.Any(p => p is "." or ".." || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new ArgumentException("A folder name cannot be empty, '.' or '..', and cannot contain special characters.");
        return string.Join(Separator, segments);
    }

    /// <summary>Appends a single folder name (without separator) to a parent path. Throws if <paramref name="name"/> contains a separator or other illegal characters.</summary>
    public static string Combine(string? parent, string? name)
    {
        var leaf = Normalize(name);
        // Normalize accepts "x/y" as a path; this rejects it so Combine always adds exactly one
        // level.
        if (leaf.Contains(Separator)) throw new ArgumentException("A folder name cannot contain '" + Separator + "'.");
        if (leaf.Length == 0) throw new ArgumentException("Enter a folder name.");
        var p = Normalize(parent);
        // Combine("", "x") gives "x"; Combine("a", "b") gives "a/b".
        return p.Length == 0 ? leaf : p + Separator + leaf;
    }

    /// <summary>The parent path of <paramref name="path"/> (the top level for a folder directly inside it).</summary>
    public static string Parent(string? path)
    {
        var p = Normalize(path);
        var i = p.LastIndexOf(Separator);
        // Parent("a/b/c") gives "a/b"; Parent("a") gives "".
        return i < 0 ? "" : p.Substring(0, i);
    }

    /// <summary>The final name segment of <paramref name="path"/>.</summary>
    public static string Leaf(string? path)
    {
        var p = Normalize(path);
        var i = p.LastIndexOf(Separator);
        return i < 0 ? p : p.Substring(i + 1);
    }

    /// <summary>Every folder chain that contains (or is equal to) <paramref name="path"/>, from the shallowest down: "a", "a/b", "a/b/c" for path "a/b/c".</summary>
    public static IEnumerable<string> AncestorsAndSelf(string? path)
    {
        // This is an iterator, so an invalid path throws on the first MoveNext rather than at the
        // call. Callers catching ArgumentException must wrap the whole foreach.
        var normalized = Normalize(path);
        // The top level has no chain, so nothing is yielded.
        if (normalized.Length == 0) yield break;
        var parts = normalized.Split(Separator);
        var current = "";
        foreach (var part in parts)
        {
            current = current.Length == 0 ? part : current + Separator + part;
            yield return current;
        }
    }
}
