using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>Outcome of applying a list of <see cref="RegistryEntry"/>.</summary>
public sealed class RegistryApplyResult
{
    /// <summary>Entries that changed something.</summary>
    public int Applied { get; set; }
    /// <summary>Entries already in the requested state (delete of a missing value/key).</summary>
    public int Unchanged { get; set; }
    /// <summary>Entries that could not be applied.</summary>
    public int Failed { get; set; }
    public List<string> Errors { get; } = new();

    /// <summary>
    /// Depends on Failed only; Unchanged entries count as success.
    /// </summary>
    public bool Success => Failed == 0;

    public string Summary() =>
        $"Applied {Applied} registry entr{(Applied == 1 ? "y" : "ies")}, {Unchanged} already in the requested state, {Failed} error(s)."
        + (Errors.Count > 0 ? " " + string.Join(" ", Errors.Take(3).Select(e => "- " + e)) + (Errors.Count > 3 ? $" (+{Errors.Count - 3} more, see the log)" : "") : "");
}

/// <summary>Applies a list of <see cref="RegistryEntry"/> through an <see cref="IRegistryProvider"/>: create the key and set the value, delete a value (already gone is not an error), or remove a subkey tree.</summary>
public static class RegistryApplier
{
    public static RegistryApplyResult Apply(IEnumerable<RegistryEntry> entries, IRegistryProvider provider,
        Action<string>? log, CancellationToken ct)
    {
        var result = new RegistryApplyResult();
        foreach (var entry in entries)
        {
            // Checked before each entry. Entries already applied stay applied; nothing is rolled
            // back.
            ct.ThrowIfCancellationRequested();
            var description = RegistryTools.Describe(entry);
            var invalid = RegistryTools.Validate(entry);
            // An invalid entry counts as failed and is skipped; later entries still run.
            if (invalid is not null)
            {
                result.Failed++; result.Errors.Add(description + ": " + invalid);
                log?.Invoke("ERROR: " + description + ": " + invalid);
                continue;
            }
            try
            {
                var hive = RegistryTools.EffectiveHive(entry);
                var key = RegistryTools.EffectiveKeyPath(entry);
                // The default value is addressed by an empty name.
                var name = entry.IsDefaultValue ? "" : entry.ValueName;

                switch (entry.Action)
                {
                    case RegistryAction.SetValue:
                        // Creates the key first so SetValue always has a target.
                        provider.CreateKey(hive, entry.View, key);
                        provider.SetValue(hive, entry.View, key, name, entry.ValueType, RegistryTools.ParseData(entry));
                        result.Applied++; log?.Invoke("OK: " + description);
                        break;
                    case RegistryAction.DeleteValue:
                        if (provider.DeleteValue(hive, entry.View, key, name)) { result.Applied++; log?.Invoke("OK: " + description); }
                        else { result.Unchanged++; log?.Invoke("Already absent: " + description); }
                        break;
                    // Every action other than SetValue and DeleteValue ends up here.
                    default: // DeleteKey
                        if (!provider.KeyExists(hive, entry.View, key)) { result.Unchanged++; log?.Invoke("Already absent: " + description); }
                        else
                        {
                            DeleteTree(provider, hive, entry.View, key, ct);
                            result.Applied++; log?.Invoke("OK: " + description);
                        }
                        break;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                result.Failed++; result.Errors.Add(description + ": " + ex.Message);
                log?.Invoke("ERROR: " + description + ": " + ex.Message);
            }
        }
        return result;
    }

    /// <summary>Deletes a key and everything under it, leaves first (the registry won't remove a key that still has subkeys).</summary>
    private static void DeleteTree(IRegistryProvider p, RegistryHive hive, RegistryView view, string key, CancellationToken ct)
    {
        // Recursion depth follows the depth of the key tree.
        foreach (var sub in p.EnumSubKeys(hive, view, key))
        {
            ct.ThrowIfCancellationRequested();
            DeleteTree(p, hive, view, key + "\\" + sub, ct);
        }
        // Reached only after every subkey below has been deleted.
        p.DeleteLeafKey(hive, view, key);
    }
}
