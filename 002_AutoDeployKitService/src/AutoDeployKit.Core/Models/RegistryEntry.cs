namespace AutoDeployKit.Models;

public sealed class RegistryEntry
{
    /// <summary>The hive to write under.</summary>
    public RegistryHive Hive { get; set; }

    /// <summary>Path of the key under the hive, e.g. <c>SOFTWARE\Contoso\App</c>.</summary>
    public string KeyPath { get; set; } = "";

    public string ValueName { get; set; } = "";

    /// <summary>True when this entry is the key's default (empty-named) value rather than a named one.</summary>
    public bool IsDefaultValue { get; set; }

    public RegistryValueType ValueType { get; set; }

    /// <summary>The data, typed per ValueType.</summary>
    public string Data { get; set; } = "";

    /// <summary>
    /// Which registry view to write through.
    /// </summary>
    public RegistryView View { get; set; }

    public RegistryAction Action { get; set; }

    /// <summary>
    /// MemberwiseClone is enough while every member is a string, enum or bool. A mutable
    /// reference-type member added later would be shared between the copies.
    /// </summary>
    public RegistryEntry Clone() => (RegistryEntry)MemberwiseClone();
}
