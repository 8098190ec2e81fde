using System.Text.RegularExpressions;
using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

public static class RegistryTools
{
    public static string HiveName(RegistryHive h)
        => h switch { RegistryHive.LocalMachine => "HKLM", RegistryHive.ClassesRoot => "HKCR",
            RegistryHive.Users => "HKU", _ => "HKCU (default user)" };

    public static string TypeName(RegistryValueType t)
        => t switch { RegistryValueType.String => "REG_SZ", RegistryValueType.ExpandString => "REG_EXPAND_SZ",
            RegistryValueType.DWord => "REG_DWORD", RegistryValueType.QWord => "REG_QWORD",
            RegistryValueType.MultiString => "REG_MULTI_SZ", _ => "REG_BINARY" };

    public static string ActionName(RegistryAction a)
        => a switch { RegistryAction.SetValue => "Set value", RegistryAction.DeleteValue => "Delete value",
            _ => "Delete key" };

    public static string EffectiveKeyPath(RegistryEntry e)
    {
        var p = (e.KeyPath ?? "").Trim().Trim('\\');
        if (e.Hive != RegistryHive.CurrentUserDefault) return p;
        return p.Length == 0 ? ".DEFAULT" : ".DEFAULT\\" + p;
    }

    public static RegistryHive EffectiveHive(RegistryEntry e)
        => e.Hive == RegistryHive.CurrentUserDefault ? RegistryHive.Users : e.Hive;

    /// <summary>What is wrong with an entry, or null when it can be added.</summary>
    public static string? Validate(RegistryEntry e)
    {
        var path = (e.KeyPath ?? "").Trim();
        if (path.Length == 0) return "Type the key path (for example SOFTWARE\\Vendor\\App).";
        if (path.StartsWith('\\') || path.EndsWith('\\')) return "The key path must not start or end with a backslash.";
        if (path.Contains("\\\\")) return "The key path has an empty part (two backslashes in a row).";
        if (Regex.IsMatch(path, @"^(HKEY_|HK(LM|CU|CR|U)\b)", RegexOptions.IgnoreCase))
            return "Leave the hive name out of the key path. Pick the hive in the Hive box instead.";
        if (path.IndexOf('\0') >= 0 || path.Any(char.IsControl))
            return "The key path contains characters that are not allowed.";
        if (path.Split('\\').Any(s => s.Length > 255)) return "A key name is longer than 255 characters.";
        if (path.Length > 1000) return "The key path is too long.";

        if (e.Action == RegistryAction.DeleteKey)
        {
            var parts = path.Split('\\');
            if (parts.Length < 2 && e.Hive != RegistryHive.CurrentUserDefault
                && e.Hive != RegistryHive.Users)
                return "Delete key needs at least two levels (for example SOFTWARE\\Vendor). "
                       + "A whole top-level key cannot be deleted.";
            if (e.Hive == RegistryHive.Users && parts.Length < 2)
                return "Delete key needs a path below the user's SID (for example S-1-5-21-...\\Software\\Vendor).";
            if (e.Hive == RegistryHive.CurrentUserDefault && parts.Length < 2)
                return "Delete key needs at least two levels (for example Software\\Vendor).";
            if (e.Hive == RegistryHive.LocalMachine
                && ProtectedKeys.Any(k => string.Equals(k, path, StringComparison.OrdinalIgnoreCase)))
                return $"HKLM\\{path} is a protected Windows key and cannot be deleted by a package.";
            return null;
        }

        if (!e.IsDefaultValue)
        {
            if (string.IsNullOrEmpty(e.ValueName))
                return "Type the value name, or tick \"(Default) value\".";
            if (e.ValueName.Length > 16383) return "The value name is longer than 16,383 characters.";
            if (e.ValueName.IndexOf('\0') >= 0) return "The value name contains a character that is not allowed.";
        }
        if (e.Action == RegistryAction.DeleteValue)
            return null;

        if (e.IsDefaultValue && e.ValueType is not (RegistryValueType.String or RegistryValueType.ExpandString))
            return "The (Default) value can only be REG_SZ or REG_EXPAND_SZ.";

        return ValidateData(e.ValueType, e.Data);
    }

    public static string? ValidateData(RegistryValueType type, string? data)
    {
        data ??= "";
        switch (type)
        {
            case RegistryValueType.String:
            case RegistryValueType.ExpandString:
                return data.IndexOf('\0') >= 0 ? "Text data cannot contain a null character." : null;
            case RegistryValueType.DWord:
                return TryParseNumber(data, uint.MaxValue, out _)
                    ? null : "REG_DWORD data must be a whole number from 0 to 4294967295, "
                             + "or hex such as 0x1F (up to 8 digits).";
            case RegistryValueType.QWord:
                return TryParseNumber(data, ulong.MaxValue, out _)
                    ? null : "REG_QWORD data must be a whole number from 0 to 18446744073709551615, "
                             + "or hex such as 0x1F (up to 16 digits).";
            case RegistryValueType.MultiString:
                var lines = SplitLines(data);
                if (lines.Count == 0) return "REG_MULTI_SZ needs at least one line (one string per line).";
                if (lines.Any(l => l.Length == 0)) return "REG_MULTI_SZ cannot contain an empty line.";
                return lines.Any(l => l.IndexOf('\0') >= 0) ? "Strings cannot contain a null character." : null;
            default:
                return TryParseHex(data, out _, out var hexProblem) ? null : hexProblem;
        }
    }

    /// <summary>The data lines of a REG_MULTI_SZ value: the box holds one string per line.</summary>
    public static List<string> SplitLines(string? data)
    {
        var lines = (data ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    public static bool TryParseNumber(string? text, ulong max, out ulong value)
    {
        value = 0;
        text = (text ?? "").Trim();
        if (text.Length == 0) return false;
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            var hex = text[2..];
            if (hex.Length == 0 || hex.Length > 16) return false;
            return ulong.TryParse(hex, System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture, out value) && value <= max;
        }
        return text.All(char.IsAsciiDigit)
            && ulong.TryParse(text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out value) && value <= max;
    }

    /// <summary>Parses hex pairs (for example 01AF3C, or space separated) into bytes.</summary>
    public static bool TryParseHex(string? text, out byte[] bytes, out string? problem)
    {
        bytes = Array.Empty<byte>();
        problem = null;
        var hex = Regex.Replace(text ?? "", @"[\s,:\-]|0x", "", RegexOptions.IgnoreCase);
        if (hex.Length == 0) return true; // empty ⇒ zero-byte REG_BINARY
        if (hex.Length % 2 != 0)
        { problem = "REG_BINARY data needs an even number of hex digits (two per byte, for example 01 AF 3C)."; return false; }
        if (!Regex.IsMatch(hex, "^[0-9A-Fa-f]+$"))
        { problem = "REG_BINARY data can only contain hex digits 0-9 and A-F (spaces, commas and colons are allowed between bytes)."; return false; }
        bytes = Convert.FromHexString(hex);
        return true;
    }

    /// <summary>Returns the registry value object the [Registry] INI section will receive.</summary>
    public static object ParseData(RegistryEntry e)
    {
        switch (e.ValueType)
        {
            case RegistryValueType.DWord:
                TryParseNumber(e.Data, uint.MaxValue, out var d);
                return (uint)d;
            case RegistryValueType.QWord:
                TryParseNumber(e.Data, ulong.MaxValue, out var q);
                return q;
            case RegistryValueType.MultiString:
                return SplitLines(e.Data).ToArray();
            case RegistryValueType.Binary:
                TryParseHex(e.Data, out var b, out _);
                return b;
            default:
                return e.Data ?? "";
        }
    }

    /// <summary>One line that says what an entry does, for the entry list.</summary>
    public static string Describe(RegistryEntry e)
    {
        var where = $"{HiveName(e.Hive)}\\{(e.KeyPath ?? "").Trim()}"
                  + (e.View == RegistryView.Bit32 ? " [32-bit view]" : "");
        var value = e.IsDefaultValue ? "(Default)" : e.ValueName;
        return e.Action switch
        {
            RegistryAction.DeleteValue => $"Delete value \"{value}\" from {where}",
            RegistryAction.DeleteKey => $"Delete key {where}",
            _ => $"Set \"{value}\" = {TypeName(e.ValueType)} {ShortData(e)} in {where}",
        };
    }

    public static string ShortData(RegistryEntry e)
    {
        var shown = e.ValueType == RegistryValueType.MultiString
            ? string.Join(" | ", SplitLines(e.Data)) : e.Data ?? "";
        if (e.ValueType is RegistryValueType.String or RegistryValueType.ExpandString
                        or RegistryValueType.MultiString)
            shown = "\"" + shown + "\"";
        return shown.Length <= 60 ? shown : shown[..57] + "...";
    }

    /// <summary>A copy/paste preview of what the entries do, as reg.exe commands.</summary>
    public static string Preview(IEnumerable<RegistryEntry> entries)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var e in entries)
        {
            var hive = e.Hive == RegistryHive.CurrentUserDefault ? EffectiveKeyPath(e)
                     : (e.KeyPath ?? "").Trim();
            var key = (e.Hive is not (RegistryHive.CurrentUserDefault or RegistryHive.Users)
                           ? e.Hive : RegistryHive.Users) switch
            { RegistryHive.LocalMachine => "HKLM", RegistryHive.ClassesRoot => "HKCR", _ => "HKU" } + "\\" + hive;
            var view = e.View == RegistryView.Bit32 ? " /reg:32" : " /reg:64";
            var valueName = e.IsDefaultValue ? "/ve" : $"/v \"{e.ValueName}\"";
            switch (e.Action)
            {
                case RegistryAction.DeleteValue: sb.AppendLine($"reg delete \"{key}\" {valueName} /f{view}"); continue;
                case RegistryAction.DeleteKey: sb.AppendLine($"reg delete \"{key}\" /f{view}"); continue;
            }
            var data = e.ValueType == RegistryValueType.MultiString ? string.Join("\\0", SplitLines(e.Data ?? ""))
                     : e.ValueType == RegistryValueType.Binary ? Regex.Replace(e.Data ?? "", @"[\s,:\-]|0x", "", RegexOptions.IgnoreCase)
                     : (e.Data ?? "");
            sb.AppendLine($"reg add \"{key}\" {valueName} /t {TypeName(e.ValueType)} /d \"{data}\" /f{view}");
        }
        return sb.ToString().TrimEnd();
    }

    public sealed class RegImportResult
    {
        public List<RegistryEntry> Entries { get; } = new();
        public List<string> Warnings { get; } = new();
    }

    /// <summary>Reads a .reg file as exported by regedit.</summary>
    public static RegImportResult ParseRegFile(byte[] file, RegistryView view = RegistryView.Bit64)
        => ParseReg(DecodeRegText(file), view);

    /// <summary>.reg files are usually UTF-16 (with BOM), but regedit can write ANSI.</summary>
    private static string DecodeRegText(byte[] f)
    {
        if (f.Length >= 2 && f[0] == 0xFF && f[1] == 0xFE)
            return System.Text.Encoding.Unicode.GetString(f, 2, f.Length - 2);
        if (f.Length >= 2 && f[0] == 0xFE && f[1] == 0xFF)
            return System.Text.Encoding.BigEndianUnicode.GetString(f, 2, f.Length - 2);
        if (f.Length >= 3 && f[0] == 0xEF && f[1] == 0xBB && f[2] == 0xBF)
            return System.Text.Encoding.UTF8.GetString(f, 3, f.Length - 3);
        return System.Text.Encoding.Latin1.GetString(f);
    }

    /// <summary>Parses .reg text (RegEdit4 or REGEDIT5) into entries the dialog can edit.</summary>
    public static RegImportResult ParseReg(string text, RegistryView view = RegistryView.Bit64)
    {
        var result = new RegImportResult();

        // Join physical lines ending in "\" (the wrapping used for long hex:... values).
        // regedit only wraps hex values that way, so keys, values and strings with a real
        // trailing backslash are left alone, but their continuation lines still come out
        // as self-contained lines instead of leaking into the line below.
        var logical = new List<string>();
        var carry = new System.Text.StringBuilder();
        var continuing = false;
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var cont = continuing ? raw.TrimStart()            // continuation lines are
                                  : raw.Trim();                // normally indented by regedit
            var isWrapped = (cont.StartsWith('"') || cont.StartsWith('@')) && cont.Contains("=hex", StringComparison.OrdinalIgnoreCase);
            if (continuing || isWrapped)
            {
                if (cont.EndsWith('\\')) { carry.Append(cont[..^1].TrimEnd()); continuing = true; }
                else { carry.Append(cont); logical.Add(carry.ToString()); carry.Clear(); continuing = false; }
            }
            else logical.Add(cont);
        }
        if (carry.Length > 0) logical.Add(carry.ToString());

        RegistryHive? parsingHive = null; string sub = "";
        int lineNo = 0;
        foreach (var line in logical)
        {
            lineNo++;
            if (line.Length == 0 || line.StartsWith(';')
                || line.StartsWith("Windows Registry Editor", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("REGEDIT", StringComparison.OrdinalIgnoreCase)) continue;

            if (line.StartsWith('['))
            {
                var end = line.LastIndexOf(']');
                if (end < 0) { result.Warnings.Add($"Skipped a malformed key line: {line}"); parsingHive = null; continue; }
                var full = line[1..end];
                var deleteKey = full.StartsWith('-');
                if (deleteKey) full = full[1..];
                if (!TrySplitHive(full, out var h, out var k))
                { result.Warnings.Add($"Skipped a key in an unsupported hive: {full}"); parsingHive = null; continue; }
                parsingHive = h; sub = k;
                if (deleteKey) { result.Entries.Add(new RegistryEntry { Action = RegistryAction.DeleteKey, Hive = h, KeyPath = k, View = view }); parsingHive = null; }
                continue;
            }
            if (parsingHive == null) { result.Warnings.Add($"Skipped a value outside a supported key: {Trunc(line)}"); continue; }

            // value name
            bool isDefault; string before, after;
            if (line.StartsWith('@'))
            { isDefault = true; before = ""; after = line[1..].TrimStart(); }
            else if (line.StartsWith('"'))
            {
                isDefault = false; int i = 1; var sb = new System.Text.StringBuilder();
                while (i < line.Length && line[i] != '"') { if (line[i] == '\\' && i + 1 < line.Length) i++; sb.Append(line[i]); i++; }
                if (i >= line.Length) { result.Warnings.Add($"Skipped a malformed value line: {Trunc(line)}"); continue; }
                before = sb.ToString(); after = line[(i + 1)..].TrimStart();
            }
            else { result.Warnings.Add($"Skipped an unrecognised line: {Trunc(line)}"); continue; }
            if (!after.StartsWith('=')) { result.Warnings.Add($"Skipped a malformed value line: {Trunc(line)}"); continue; }

            var rhs = after[1..].Trim();
            var e = new RegistryEntry { Hive = parsingHive.Value, KeyPath = sub, ValueName = before, IsDefaultValue = isDefault, View = view };
            if (rhs == "-") { e.Action = RegistryAction.DeleteValue; result.Entries.Add(e); continue; }

            if (rhs.StartsWith('"'))
            { e.ValueType = RegistryValueType.String; e.Data = Unquote(rhs); }
            else if (rhs.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
            {
                e.ValueType = RegistryValueType.DWord;
                if (!uint.TryParse(rhs[6..].Trim(), System.Globalization.NumberStyles.AllowHexSpecifier,
                        System.Globalization.CultureInfo.InvariantCulture, out var d))
                { result.Warnings.Add($"Skipped a bad dword: {Trunc(line)}"); continue; }
                e.Data = d.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (rhs.StartsWith("hex", StringComparison.OrdinalIgnoreCase))
            {
                var colon = rhs.IndexOf(':');
                if (colon < 0) { result.Warnings.Add($"Skipped a bad hex value: {Trunc(line)}"); continue; }
                var flag = rhs[3..colon].Trim().ToLowerInvariant();
                if (!TryParseHex(rhs[(colon + 1)..].Replace(",", " "), out var bytes, out _))
                { result.Warnings.Add($"Skipped a bad hex value: {Trunc(line)}"); continue; }
                switch (flag)
                {
                    case "": e.ValueType = RegistryValueType.Binary; e.Data = string.Join(" ", Convert.ToHexString(bytes).Chunk(2).Select(c => new string(c))); break;
                    case "(2)": e.ValueType = RegistryValueType.ExpandString; e.Data = Utf16Z(bytes).TrimEnd('\0'); break;
                    case "(7)": e.ValueType = RegistryValueType.MultiString; e.Data = string.Join("\n", SplitNulls(Utf16Z(bytes))); break;
                    case "(4)": if (bytes.Length != 4) { result.Warnings.Add($"Skipped a bad dword: {Trunc(line)}"); continue; }
                        e.ValueType = RegistryValueType.DWord; e.Data = BitConverter.ToUInt32(bytes, 0).ToString(System.Globalization.CultureInfo.InvariantCulture); break;
                    case "(b)": if (bytes.Length != 8) { result.Warnings.Add($"Skipped a bad qword: {Trunc(line)}"); continue; }
                        e.ValueType = RegistryValueType.QWord; e.Data = BitConverter.ToUInt64(bytes, 0).ToString(System.Globalization.CultureInfo.InvariantCulture); break;
                    default: result.Warnings.Add($"Skipped a value with the unsupported type hex{flag}: {Trunc(line)}"); continue;
                }
            }
            else { result.Warnings.Add($"Skipped a value with an unknown format: {Trunc(line)}"); continue; }
            result.Entries.Add(e);
        }
        return result;
    }

    private static List<string> SplitNulls(string s)
    { var l = s.Split('\0').ToList(); while (l.Count > 0 && l[^1].Length == 0) l.RemoveAt(l.Count - 1); return l; }

    private static string Utf16Z(byte[] b) => System.Text.Encoding.Unicode.GetString(b);

    private static string Trunc(string s) => s.Length > 70 ? s[..67] + "..." : s;

    private static string Unquote(string s)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 1; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\\' && i + 1 < s.Length) { sb.Append(s[++i]); continue; }
            if (c == '"') break;
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static bool TrySplitHive(string full, out RegistryHive hive, out string sub)
    {
        hive = RegistryHive.LocalMachine; sub = "";
        int slash = full.IndexOf('\\');
        string root = slash < 0 ? full : full[..slash];
        sub = slash < 0 ? "" : full[(slash + 1)..];
        switch (root.ToUpperInvariant())
        {
            case "HKEY_LOCAL_MACHINE": case "HKLM": hive = RegistryHive.LocalMachine; return true;
            case "HKCR": case "HKEY_CLASSES_ROOT": hive = RegistryHive.ClassesRoot; return true;
            case "HKEY_USERS": case "HKU": hive = RegistryHive.Users; return true;
            case "HKCU": case "HKEY_CURRENT_USER": hive = RegistryHive.CurrentUserDefault; return true;
            default: return false;
        }
    }

    /// <summary>Keys Windows itself lives in: deleting one of these breaks the machine outright.</summary>
    private static readonly string[] ProtectedKeys =
    {
        @"SOFTWARE\Microsoft", @"SOFTWARE\Microsoft\Windows", @"SOFTWARE\Microsoft\Windows NT",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
        @"SOFTWARE\Classes", @"SYSTEM\CurrentControlSet", @"SYSTEM\CurrentControlSet\Services",
        @"SYSTEM\CurrentControlSet\Control", @"SYSTEM\CurrentControlSet\Enum", "SAM", "SECURITY",
    };
}
