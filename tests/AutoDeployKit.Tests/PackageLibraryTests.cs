/*
 * Checks PackageLibrary.Parse, which reads a library JSON file. A file of the wrong shape, format,
 * version or JSON syntax throws LibraryFormatException with a reason. A valid file keeps its good
 * entries and reports each dropped entry as a problem, in file order.
 */
namespace AutoDeployKit.Tests;

public class PackageLibraryTests
{
    [Theory]
    [InlineData("[1, 2]", "does not start with an object")]
    [InlineData("""{ "format": "Something-Else", "version": 1, "packages": [] }""", "missing \"format\"")]
    [InlineData("""{ "format": "AutoDeployKit-Library", "packages": [] }""", "no valid \"version\"")]
    [InlineData("""{ "format": "AutoDeployKit-Library", "version": 4, "packages": [] }""", "version 4, which is newer")]
    [InlineData("""{ "format": "AutoDeployKit-Library", "version": 0, "packages": [] }""", "unsupported version (0)")]
    [InlineData("""{ "format": "AutoDeployKit-Library", "version": 3 }""", "no \"packages\" list")]
    [InlineData("{ format: ", "not a valid JSON file")]
    public void Parse_RefusesFilesThatAreNotLibraries(string text, string reason)
    {
        // Versions newer than the supported one and version zero are refused, each with its own
        // wording.
        var ex = Assert.Throws<LibraryFormatException>(() => PackageLibrary.Parse(text));
        Assert.Contains(reason, ex.Message);
    }

    [Fact]
    public void Parse_KeepsValidEntries_AndNamesEveryDroppedOne()
    {
        // Each entry after the third breaks one rule: no name, an unknown packageType, no
        // packagePath, a destinationPath on a network share, a zero timeout, skipIfInstalled
        // without an installCheck, a registry package with no entries, a registry entry with an
        // empty key, or a name already used. An entry that has no name, or cannot be read at all,
        // is reported by its position counted from one; the others are reported by name.
        const string text = """
            { "format": "AutoDeployKit-Library", "version": 3, "folders": ["Office/Add-ins"],
              "packages": [
                { "name": " 7-Zip ", "packageType": "msi", "packagePath": "\\\\srv\\pkg\\7z.msi", "folder": "Tools" },
                { "name": "Tools copy", "packageType": "fileCopy", "packagePath": "\\\\srv\\tools", "destinationPath": "%ProgramFiles%\\Tools" },
                { "name": "Policy", "packageType": "registry", "registryEntries": [
                    { "hive": "localMachine", "keyPath": "SOFTWARE\\Contoso", "valueName": "On", "valueType": "dWord", "data": "1" } ] },
                { "name": "", "packagePath": "x.msi" },
                { "name": "Zip", "packageType": "zip", "packagePath": "x.zip" },
                { "name": "NoPath", "packageType": "exe" },
                { "name": "Share", "packageType": "fileCopy", "packagePath": "x", "destinationPath": "\\\\pc\\c$\\x" },
                { "name": "Slow", "packagePath": "x.msi", "timeoutMinutes": 0 },
                { "name": "Check", "packagePath": "x.msi", "skipIfInstalled": true },
                { "name": "EmptyReg", "packageType": "registry" },
                { "name": "BadReg", "packageType": "registry", "registryEntries": [ { "hive": "localMachine", "keyPath": "" } ] },
                { "name": "7-zip", "packagePath": "y.msi" }
              ] }
            """;

        var result = PackageLibrary.Parse(text);

        // The first name is stored trimmed, and the last entry repeats it in a different letter
        // case, so that later entry is the one dropped.
        Assert.Equal(["7-Zip", "Tools copy", "Policy"], result.Packages.Select(p => p.Name));
        Assert.Equal(PackageType.FileCopy, result.Packages[1].PackageType);
        Assert.Equal(3, result.FileVersion);
        Assert.Contains("Office/Add-ins", result.Folders);
        Assert.Collection(result.Problems,
            p => Assert.Equal("Entry 4: skipped - it has no name.", p),
            p => Assert.StartsWith("Entry 5: skipped - invalid value", p),
            p => Assert.Equal("\"NoPath\": skipped - it has no packagePath.", p),
            p => Assert.StartsWith("\"Share\": skipped - destinationPath is not valid", p),
            p => Assert.Contains("timeoutMinutes must be between 1 and 1440", p),
            p => Assert.Contains("installCheck is missing", p),
            p => Assert.Contains("Registry package with no registryEntries", p),
            p => Assert.StartsWith("\"BadReg\": skipped - registry entry", p),
            p => Assert.Equal("\"7-zip\": skipped - the name appears more than once in the file.", p));
    }
}
