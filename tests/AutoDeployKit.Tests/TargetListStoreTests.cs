/*
 * Tests for TargetListStore, which keeps named host lists in a JSON file tagged with a format
 * marker. The tests cover the save and load round trip, a SaveHandler that replaces the file
 * write, and case-insensitive name handling. They also cover recovery from a corrupt file, the
 * strict ReadFile that throws, and the lenient ParseText that reports a problem instead.
 */
namespace AutoDeployKit.Tests;

public sealed class TargetListStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fresh temp folder, and
    /// Dispose deletes it recursively.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("adk-lists-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Save_ThenLoad_GivesTheListsBackSortedByName()
    {
        // The AutoDeployKit subfolder does not exist yet, so this test passing shows that Save
        // creates missing folders.
        var path = Path.Combine(_dir, "AutoDeployKit", "target-lists.json");
        var store = new TargetListStore(path);
        store.Upsert(new TargetList { Name = "Lab", Hosts = ["PC1", "PC2"], CredentialProfileId = 7 });
        store.Upsert(new TargetList { Name = "Accounts", Hosts = ["PC9"] });
        store.Save();

        var loaded = TargetListStore.Load(path, out var warning);

        Assert.Null(warning);
        Assert.Contains(TargetListFile.FormatName, File.ReadAllText(path));   // what the app's import sniffs for
        // The lists were added as Lab then Accounts but come back sorted, so index 1 is Lab.
        Assert.Equal(["Accounts", "Lab"], loaded.Lists.Select(l => l.Name));
        Assert.Equal(["PC1", "PC2"], loaded.Lists[1].Hosts);
        Assert.Equal(7, loaded.Lists[1].CredentialProfileId);
    }

    [Fact]
    public void Save_WithAHandler_HandsTheStoreOverAndWritesNoFile()
    {
        var path = Path.Combine(_dir, "target-lists.json");
        TargetListStore? handed = null;
        // When a handler is set, Save passes the store itself to it instead of writing the file.
        var store = new TargetListStore(path) { SaveHandler = s => handed = s };

        store.Save();

        Assert.Same(store, handed);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Upsert_ReplacesTheSameNameIgnoringCase_AndUniqueNameNumbersCopies()
    {
        var store = new TargetListStore(Path.Combine(_dir, "x.json"));
        store.Upsert(new TargetList { Name = "Lab", Hosts = ["PC1"] });
        store.Upsert(new TargetList { Name = "Lab (2)" });
        // "LAB" replaces "Lab" because names compare ignoring case. That leaves Lab and Lab (2),
        // so UniqueName skips both taken names and returns "Lab (3)". Remove also ignores case.
        store.Upsert(new TargetList { Name = "LAB", Hosts = ["PC2"] });

        Assert.Equal(["PC2"], store.Find("lab")!.Hosts);
        Assert.Equal("Lab (3)", store.UniqueName("Lab"));
        store.Remove("lab (2)");
        Assert.Single(store.Lists);
    }

    [Fact]
    public void Load_ACorruptFile_KeepsABadCopyAndStartsEmpty()
    {
        var path = Path.Combine(_dir, "target-lists.json");
        // Load does not throw on bad JSON. It keeps the original text at path + ".bad", names that
        // path in the warning and returns an empty store.
        File.WriteAllText(path, "{ not json");

        var store = TargetListStore.Load(path, out var warning);

        Assert.Empty(store.Lists);
        Assert.Contains(path + ".bad", warning);
        Assert.Equal("{ not json", File.ReadAllText(path + ".bad"));
    }

    /// <summary>
    /// ReadFile throws LibraryFormatException when the format marker is missing, when the version
    /// is 2 (version 1 is read), or when the text is not JSON.
    /// </summary>
    [Theory]
    [InlineData("""{ "lists": [ { "name": "Lab", "hosts": ["PC1"] } ] }""", "missing \"format\"")]
    [InlineData("""{ "format": "AutoDeployKit-TargetLists", "version": 2, "lists": [] }""", "version 2")]
    [InlineData("hosts: PC1", "not a valid JSON file")]
    public void ReadFile_RefusesAnythingButATargetListsFile(string text, string reason)
    {
        var path = Path.Combine(_dir, "import.json");
        File.WriteAllText(path, text);

        var ex = Assert.Throws<LibraryFormatException>(() => TargetListStore.ReadFile(path));
        Assert.Contains(reason, ex.Message);
    }

    [Fact]
    public void ParseText_ReadsA15File_AndSaysWhyItSkipsAForeignOne()
    {
        // ParseText trims " Lab " to "Lab", drops the list with an empty name and turns null hosts
        // into an empty list. The extra exportedAt field raises no problem.
        const string v15 = """
            { "format": "AutoDeployKit-TargetLists", "version": 1, "exportedAt": "2025-05-01T10:00:00",
              "lists": [ { "name": " Lab ", "hosts": ["PC1", "PC2"] }, { "name": "", "hosts": ["PC3"] },
                         { "name": "Empty", "hosts": null } ] }
            """;

        var lists = TargetListStore.ParseText(v15, out var problem);
        Assert.Null(problem);
        Assert.Equal(["Lab", "Empty"], lists.Select(l => l.Name));
        Assert.Empty(lists[1].Hosts);

        // A foreign format gives no lists and a message starting "target-lists.json skipped:"
        // rather than an exception.
        Assert.Empty(TargetListStore.ParseText("""{ "format": "Other" }""", out problem));
        Assert.StartsWith("target-lists.json skipped:", problem);
    }
}
