/*
 * Covers both halves of registry packages. RegistryTools.ParseRegFile turns a regedit export into
 * RegistryEntry items, and RegistryApplier.Apply carries entries out through an IRegistryProvider
 * and counts what happened. The apply test runs against FakeRegistry, an in-memory provider that
 * keys every entry by hive, view and path, so no real registry is touched.
 */
using System.Text;

namespace AutoDeployKit.Tests;

public class RegistryTests
{
    [Fact]
    public void ParseRegFile_ReadsARegeditExport()
    {
        // The export holds one value of each supported type, a value deletion, a key deletion, and
        // a key under a hive the parser does not accept. The backslash continuation in Blob must
        // join its hex bytes across the two lines.
        const string reg = """
            Windows Registry Editor Version 5.00

            [HKEY_LOCAL_MACHINE\SOFTWARE\Contoso\App]
            @="Default text"
            "Path"="C:\\Program Files\\App \"x\""
            "Count"=dword:0000001f
            "Blob"=hex:01,02,\
              af
            "Lines"=hex(7):41,00,00,00,42,00,00,00,00,00
            "Home"=hex(2):25,00,41,00,25,00,00,00
            "Big"=hex(b):00,01,00,00,00,00,00,00
            "Gone"=-

            [-HKEY_CURRENT_USER\Software\Old]

            [HKEY_CURRENT_CONFIG\Software\X]
            "Skip"="1"
            """;
        // Encoded as UTF-16 with its byte order mark, the form in which regedit writes version
        // 5.00 exports.
        var bytes = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(reg)).ToArray();

        // Every parsed entry takes the view passed in, here the 32-bit view.
        var r = RegistryTools.ParseRegFile(bytes, RegistryView.Bit32);

        // The default value is flagged IsDefaultValue; dword and qword data come back as decimal
        // text, binary data as spaced uppercase hex, and multi-string data as lines joined by a
        // newline.
        Assert.Collection(r.Entries,
            e => Assert.True(e.IsDefaultValue && e.Data == "Default text" && e.KeyPath == @"SOFTWARE\Contoso\App"),
            e => Assert.Equal(@"C:\Program Files\App ""x""", e.Data),
            e => Assert.Equal((RegistryValueType.DWord, "31"), (e.ValueType, e.Data)),
            e => Assert.Equal((RegistryValueType.Binary, "01 02 AF"), (e.ValueType, e.Data)),
            e => Assert.Equal((RegistryValueType.MultiString, "A\nB"), (e.ValueType, e.Data)),
            e => Assert.Equal((RegistryValueType.ExpandString, "%A%"), (e.ValueType, e.Data)),
            e => Assert.Equal((RegistryValueType.QWord, "256"), (e.ValueType, e.Data)),
            e => Assert.Equal((RegistryAction.DeleteValue, "Gone"), (e.Action, e.ValueName)),
            e => Assert.Equal((RegistryAction.DeleteKey, RegistryHive.CurrentUserDefault, @"Software\Old"), (e.Action, e.Hive, e.KeyPath)));
        Assert.All(r.Entries, e => Assert.Equal(RegistryView.Bit32, e.View));
        Assert.Equal(2, r.Warnings.Count);   // the unsupported hive and the value under it
    }

    /// <summary>An in-memory registry; like Windows, it refuses to delete a key that still has subkeys.</summary>
    sealed class FakeRegistry : IRegistryProvider
    {
        /// <summary>
        /// Keys hold composite hive/view/path strings. Values are keyed by that string plus a bar
        /// and the value name, both compared ignoring case.
        /// </summary>
        public readonly HashSet<string> Keys = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, object> Values = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A key path whose SetValue throws UnauthorizedAccessException. It is compared against the
        /// raw key path, not the composite string.
        /// </summary>
        public string? Refuse;

        static string K(RegistryHive h, RegistryView v, string key) => $"{h}/{v}/{key}";
        /// <summary>
        /// Every key strictly below k at any depth, matched by the prefix k plus a backslash.
        /// </summary>
        IEnumerable<string> Below(string k) => Keys.Where(x => x.StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase));

        public bool KeyExists(RegistryHive h, RegistryView v, string key) => Keys.Contains(K(h, v, key));
        public void CreateKey(RegistryHive h, RegistryView v, string key) => Keys.Add(K(h, v, key));
        public void SetValue(RegistryHive h, RegistryView v, string key, string name, RegistryValueType t, object data)
            => Values[key == Refuse ? throw new UnauthorizedAccessException("Access is denied.") : K(h, v, key) + "|" + name] = data;
        public bool DeleteValue(RegistryHive h, RegistryView v, string key, string name) => Values.Remove(K(h, v, key) + "|" + name);
        /// <summary>
        /// Immediate children only: the parent prefix is cut off, and any remainder still holding a
        /// backslash is a deeper descendant.
        /// </summary>
        public string[] EnumSubKeys(RegistryHive h, RegistryView v, string key)
            => Below(K(h, v, key)).Select(x => x[(K(h, v, key).Length + 1)..]).Where(x => !x.Contains('\\')).ToArray();
        /// <summary>
        /// Only a key with no subkeys can be deleted. Apply must therefore remove a tree from the
        /// deepest key upward for DeleteKey to succeed.
        /// </summary>
        public void DeleteLeafKey(RegistryHive h, RegistryView v, string key)
        {
            if (Below(K(h, v, key)).Any()) throw new IOException("The key has subkeys.");
            Keys.Remove(K(h, v, key));
        }
    }

    [Fact]
    public void Apply_SetsDeletesAndCountsEachEntry()
    {
        var reg = new FakeRegistry { Refuse = @"SOFTWARE\Locked" };
        // A three-level tree, so deleting Old means removing B, then A, then Old itself.
        reg.Keys.UnionWith([@"LocalMachine/Bit64/SOFTWARE\Old", @"LocalMachine/Bit64/SOFTWARE\Old\A", @"LocalMachine/Bit64/SOFTWARE\Old\A\B"]);
        RegistryEntry Entry(RegistryAction a, string key, string name = "", RegistryValueType t = RegistryValueType.String, string data = "",
            RegistryHive hive = RegistryHive.LocalMachine) => new() { Action = a, Hive = hive, KeyPath = key, ValueName = name, ValueType = t, Data = data };
        var log = new List<string>();

        // Both sets and the Old deletion are applied. Deleting a value or a key that is absent
        // counts as unchanged. The empty key path and the locked key fail.
        var result = RegistryApplier.Apply(
        [
            Entry(RegistryAction.SetValue, @"SOFTWARE\Contoso", "Level", RegistryValueType.DWord, "0x10"),
            Entry(RegistryAction.SetValue, @"Software\Contoso", "Theme", data: "dark", hive: RegistryHive.CurrentUserDefault),
            Entry(RegistryAction.DeleteValue, @"SOFTWARE\Contoso", "Missing"),
            Entry(RegistryAction.DeleteKey, @"SOFTWARE\Old"),
            Entry(RegistryAction.DeleteKey, @"SOFTWARE\Never"),
            Entry(RegistryAction.SetValue, "", "X"),
            Entry(RegistryAction.SetValue, @"SOFTWARE\Locked", "X"),
        ], reg, log.Add, CancellationToken.None);

        Assert.Equal((3, 2, 2), (result.Applied, result.Unchanged, result.Failed));
        Assert.Contains("Access is denied.", result.Summary());
        // The dword text "0x10" is read as hex and stored as the unsigned value 16.
        Assert.Equal(16u, reg.Values[@"LocalMachine/Bit64/SOFTWARE\Contoso|Level"]);
        // CurrentUserDefault is written into the Users hive under .DEFAULT.
        Assert.Equal("dark", reg.Values[@"Users/Bit64/.DEFAULT\Software\Contoso|Theme"]);
        Assert.DoesNotContain(reg.Keys, k => k.Contains("Old"));
        // One log line per entry; the last is the locked key's failure.
        Assert.Equal(7, log.Count);
        Assert.StartsWith("ERROR: ", log[^1]);
    }
}
