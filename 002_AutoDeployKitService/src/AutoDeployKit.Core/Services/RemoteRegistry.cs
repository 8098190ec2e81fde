using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// Reads the target PC's registry over WMI's <c>StdRegProv</c> provider rather than the remote
/// Windows Registry RPC service, which is stopped by default on client Windows.
/// </summary>
internal sealed class RemoteRegistry
{
    /// <summary>HKEY_LOCAL_MACHINE as the unsigned DWORD StdRegProv expects.</summary>
    private const uint HKEY_LOCAL_MACHINE = 0x80000002;
    /// <summary>StdRegProv return value for "registry key or value not found".</summary>
    private const uint ErrorFileNotFound = 2;

    private readonly System.Management.ManagementScope _scope;

    public RemoteRegistry(System.Management.ManagementScope scope) => _scope = scope;

    /// <summary>
    /// Returns whether an HKLM subkey exists, via StdRegProv's EnumKey. Only a StdRegProv "not found"
    /// (2) means the key is absent; any other non-zero return code is an error and is thrown rather
    /// than reported as "key missing".
    /// </summary>
    public bool KeyExists(string subKey)
    {
        // A new StdRegProv class object is made for each call and disposed when the method
        // returns.
        using var mc = new System.Management.ManagementClass(_scope, new System.Management.ManagementPath("StdRegProv"), null);
        using var inParams = mc.GetMethodParameters("EnumKey");
        inParams["hDefKey"] = HKEY_LOCAL_MACHINE;
        inParams["sSubKeyName"] = subKey;

        using var outParams = mc.InvokeMethod("EnumKey", inParams, null);
        // Convert.ToUInt32 accepts ReturnValue whatever integer type it comes back boxed as.
        uint rv = Convert.ToUInt32(outParams["ReturnValue"]);
        return rv switch
        {
            0 => true,
            ErrorFileNotFound => false,
            _ => throw new InvalidOperationException($"Registry check failed on the target (StdRegProv.EnumKey returned {rv}).")
        };
    }

    /// <summary>
    /// Reads one HKLM value's data as a string. The key's values are enumerated first to learn the
    /// value's registry type, then the matching Get*Value method is called: strings come back as
    /// stored, DWORD/QWORD as decimal, binary as hex and multi-strings joined with "; ".
    /// Returns null if the key or value doesn't exist or the value can't be read; throws if the key
    /// can't be enumerated for any other reason.
    /// </summary>
    public string? GetValueAsString(string subKey, string valueName)
    {
        using var mc = new System.Management.ManagementClass(_scope, new System.Management.ManagementPath("StdRegProv"), null);

        // Enumerate this key's value names to learn the value's registry type. Registry value names
        // are case-insensitive, so the name is matched that way.
        int? registryType = null;
        using (var enumParams = mc.GetMethodParameters("EnumValues"))
        {
            enumParams["hDefKey"] = HKEY_LOCAL_MACHINE;
            enumParams["sSubKeyName"] = subKey;
            using var enumOut = mc.InvokeMethod("EnumValues", enumParams, null);
            uint erv = Convert.ToUInt32(enumOut["ReturnValue"]);
            if (erv == ErrorFileNotFound) return null; // the key itself doesn't exist
            if (erv != 0)
                throw new InvalidOperationException($"Registry check failed on the target (StdRegProv.EnumValues returned {erv}).");

            var names = enumOut["sNames"] as string[];
            var types = enumOut["Types"] as int[];
            // A key with no values can give null arrays. registryType then stays null and the
            // method returns null.
            if (names != null && types != null)
                for (int i = 0; i < names.Length; i++)
                    if (string.Equals(names[i], valueName, StringComparison.OrdinalIgnoreCase))
                    {
                        // The first case-insensitive match wins. types is indexed in step with
                        // names.
                        registryType = types[i];
                        break;
                    }
        }
        if (registryType == null) return null; // the value doesn't exist

        // Pick the Get*Value method by the enumerated registry type; types without a dedicated
        // method are read with GetStringValue.
        string method = registryType switch
        {
            1 => "GetStringValue",              // REG_SZ
            2 => "GetExpandedStringValue",      // REG_EXPAND_SZ
            3 => "GetBinaryValue",              // REG_BINARY
            4 => "GetDWORDValue",               // REG_DWORD
            7 => "GetMultiStringValue",         // REG_MULTI_SZ
            11 => "GetQWORDValue",              // REG_QWORD
            _ => "GetStringValue",
        };

        using var inParams = mc.GetMethodParameters(method);
        inParams["hDefKey"] = HKEY_LOCAL_MACHINE;
        inParams["sSubKeyName"] = subKey;
        // The caller's spelling of the name is passed, not the enumerated one. The registry
        // matches value names case-insensitively.
        inParams["sValueName"] = valueName;

        using var outParams = mc.InvokeMethod(method, inParams, null);
        uint rv = Convert.ToUInt32(outParams["ReturnValue"]);
        if (rv != 0) return null;   // missing value / file not found / access denied

        switch (registryType)
        {
            case 3: // REG_BINARY — hex-encode the raw bytes
                byte[]? bytes = outParams["uValue"] as byte[];
                // Convert.ToHexString gives uppercase hex with no separators, e.g. bytes 0x0A,
                // 0xFF become "0AFF".
                return bytes == null ? null : Convert.ToHexString(bytes);
            case 4: // REG_DWORD
            case 11: // REG_QWORD — numeric, not a string
                // The value comes out as a plain decimal, e.g. a DWORD of 255 becomes "255".
                return Convert.ToString(outParams["uValue"]);
            case 7: // REG_MULTI_SZ — surface as one comparable string
                string[]? parts = outParams["sValue"] as string[];
                // For example, { "a", "b" } becomes "a; b".
                return parts == null ? null : string.Join("; ", parts);
            default: // REG_SZ/REG_EXPAND_SZ and other types — sValue as returned
                return outParams["sValue"] as string;
        }
    }

    /// <summary>
    /// Maps the hive to StdRegProv's hDefKey. Any hive not listed, LocalMachine included, falls
    /// back to HKEY_LOCAL_MACHINE.
    /// </summary>
    private static uint Hdef(RegistryHive h) => h switch
    {
        RegistryHive.ClassesRoot => 0x80000000,
        RegistryHive.Users => 0x80000003,
        _ => HKEY_LOCAL_MACHINE,
    };

    /// <summary>
    /// One string value from the given hive, read as REG_SZ and then as REG_EXPAND_SZ. Returns null
    /// when the value is absent, unreadable or empty.
    /// </summary>
    public string? GetString(RegistryHive hive, string subKey, string valueName)
    {
        using var mc = new System.Management.ManagementClass(_scope, new System.Management.ManagementPath("StdRegProv"), null);
        // REG_SZ is tried first. A non-zero return from one method moves on to the next.
        string[] order = ["GetStringValue", "GetExpandedStringValue"];
        foreach (string name in order)
        {
            using var inParams = mc.GetMethodParameters(name);
            inParams["hDefKey"] = Hdef(hive);
            inParams["sSubKeyName"] = subKey;
            inParams["sValueName"] = valueName;
            using var outParams = mc.InvokeMethod(name, inParams, null);
            if (Convert.ToUInt32(outParams["ReturnValue"]) != 0) continue;
            // An empty string counts as absent, so the next method is tried. If neither method
            // gives text, the result is null.
            if (outParams["sValue"] is string s && s.Length > 0) return s;
        }
        return null;
    }

    /// <summary>The value names present under a hive subkey, for the enumerate-and-match name selection.</summary>
    public string[] EnumValueNames(RegistryHive hive, string subKey)
    {
        using var mc = new System.Management.ManagementClass(_scope, new System.Management.ManagementPath("StdRegProv"), null);
        using var inParams = mc.GetMethodParameters("EnumValues");
        inParams["hDefKey"] = Hdef(hive);
        inParams["sSubKeyName"] = subKey;
        using var outParams = mc.InvokeMethod("EnumValues", inParams, null);
        // Any non-zero return, including a missing key, gives an empty array rather than throwing,
        // unlike KeyExists.
        return Convert.ToUInt32(outParams["ReturnValue"]) == 0
            ? (outParams["sNames"] as string[] ?? Array.Empty<string>())
            : Array.Empty<string>();
    }
}
