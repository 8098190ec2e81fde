/*
 * Reads and writes a remote registry through WMI StdRegProv method calls. Every public operation
 * goes through Invoke, which builds the method input with the hive handle and subkey, lets the
 * caller add value fields, invokes the method and returns its numeric ReturnValue. Each public
 * method then reads that code. Success returns normally. Not-found becomes false, an empty array
 * or a no-op, depending on the method. Other codes throw InvalidOperationException with text from
 * Error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// IRegistryProvider backed by the remote WMI StdRegProv class, with one scope per
/// registry view.
/// </summary>
internal sealed class WmiRegistryProvider : IRegistryProvider
{
    private const uint HkeyClassesRoot = 0x80000000;
    private const uint HkeyLocalMachine = 0x80000002;
    private const uint HkeyUsers = 0x80000003;

    private const uint Success = 0;
    private const uint NotFound = 2;

    private readonly WmiRemoteExecutor _wmi;
    /// <summary>
    /// Scopes keyed by bit count, 32 or 64, so each view's scope is opened once per instance.
    /// </summary>
    private readonly Dictionary<int, ManagementScope> _scopes = new();

    public WmiRegistryProvider(WmiRemoteExecutor wmi)
    {
        _wmi = wmi;
    }

    /// <summary>
    /// Every hive other than ClassesRoot and Users maps to the local machine handle.
    /// </summary>
    private static uint Hdef(RegistryHive h) => h switch
    {
        RegistryHive.ClassesRoot => HkeyClassesRoot,
        RegistryHive.Users => HkeyUsers,
        _ => HkeyLocalMachine,
    };

    private ManagementScope Scope(RegistryView v)
    {
        // Any view other than Bit32 is treated as 64-bit.
        var bits = v == RegistryView.Bit32 ? 32 : 64;
        if (!_scopes.TryGetValue(bits, out var scope))
            _scopes[bits] = scope = _wmi.OpenRegistryScope(bits);
        return scope;
    }

    private uint Invoke(RegistryHive hive, RegistryView view, string method, string subKey, Action<ManagementBaseObject> fill, out ManagementBaseObject output)
    {
        using var registry = new ManagementClass(Scope(view), new ManagementPath("StdRegProv"), null);
        using var input = registry.GetMethodParameters(method);
        input["hDefKey"] = Hdef(hive);
        input["sSubKeyName"] = subKey;
        fill(input);
        // The output object goes to the caller, who must dispose it; the class and input objects
        // are disposed when Invoke returns.
        output = registry.InvokeMethod(method, input, null);
        return Convert.ToUInt32(output["ReturnValue"]);
    }

    private static string Error(uint rv, string what) => rv switch
    {
        5 => what + ": access denied (registry error 5). The account may not be allowed to write this key.",
        2 => what + ": not found (registry error 2).",
        6 => what + ": invalid handle (registry error 6).",
        87 => what + ": invalid parameter (registry error 87).",
        _ => $"{what}: registry error {rv}.",
    };

    public bool KeyExists(RegistryHive hive, RegistryView view, string subKey)
    {
        // EnumKey serves as an existence probe: it succeeds for an existing key and returns the
        // not-found code otherwise.
        var rv = Invoke(hive, view, "EnumKey", subKey, _ => { }, out var output);
        using (output)
        {
            if (rv == Success) return true;
            if (rv == NotFound) return false;
            throw new InvalidOperationException(Error(rv, "Check key"));
        }
    }

    public void CreateKey(RegistryHive hive, RegistryView view, string subKey)
    {
        var rv = Invoke(hive, view, "CreateKey", subKey, _ => { }, out var output);
        output.Dispose();
        if (rv != Success)
            throw new InvalidOperationException(Error(rv, "Create key"));
    }

    public void SetValue(RegistryHive hive, RegistryView view, string subKey, string valueName, RegistryValueType type, object data)
    {
        var method = type switch
        {
            RegistryValueType.String => "SetStringValue",
            RegistryValueType.ExpandString => "SetExpandedStringValue",
            RegistryValueType.DWord => "SetDWORDValue",
            RegistryValueType.QWord => "SetQWORDValue",
            RegistryValueType.MultiString => "SetMultiStringValue",
            _ => "SetBinaryValue",
        };
        var rv = Invoke(hive, view, method, subKey, input =>
        {
            input["sValueName"] = valueName;
            switch (type)
            {
                case RegistryValueType.String:
                case RegistryValueType.ExpandString:
                    input["sValue"] = (string)data;
                    break;
                case RegistryValueType.DWord:
                    // The cast unboxes, so data must be a boxed uint; a boxed int throws
                    // InvalidCastException before the WMI method is invoked.
                    input["uValue"] = (uint)data;
                    break;
                case RegistryValueType.QWord:
                    // QWORD values are sent as invariant decimal text, e.g. 4294967296 becomes
                    // "4294967296".
                    input["uValue"] = ((ulong)data).ToString(CultureInfo.InvariantCulture);
                    break;
                case RegistryValueType.MultiString:
                    input["sValue"] = (string[])data;
                    break;
                default:
                    // Any type not listed above is written with SetBinaryValue and needs a byte
                    // array.
                    input["uValue"] = (byte[])data;
                    break;
            }
        }, out var output);
        output.Dispose();
        if (rv != Success)
            throw new InvalidOperationException(Error(rv, "Set value"));
    }

    public bool DeleteValue(RegistryHive hive, RegistryView view, string subKey, string valueName)
    {
        var rv = Invoke(hive, view, "DeleteValue", subKey, input => input["sValueName"] = valueName, out var output);
        output.Dispose();
        if (rv == Success) return true;
        // A value that does not exist returns false instead of throwing.
        if (rv == NotFound) return false;
        throw new InvalidOperationException(Error(rv, "Delete value"));
    }

    public string[] EnumSubKeys(RegistryHive hive, RegistryView view, string subKey)
    {
        var rv = Invoke(hive, view, "EnumKey", subKey, _ => { }, out var output);
        using (output)
        {
            if (rv == NotFound) return Array.Empty<string>();
            if (rv != Success)
                throw new InvalidOperationException(Error(rv, "List sub-keys"));
            // When sNames is missing or not a string array, the result is an empty array.
            return output["sNames"] as string[] ?? Array.Empty<string>();
        }
    }

    public void DeleteLeafKey(RegistryHive hive, RegistryView view, string subKey)
    {
        var rv = Invoke(hive, view, "DeleteKey", subKey, _ => { }, out var output);
        output.Dispose();
        // A key that is already gone counts as deleted, so repeating the call does not throw.
        if (rv == Success || rv == NotFound) return;
        throw new InvalidOperationException(Error(rv, "Delete key"));
    }
}
