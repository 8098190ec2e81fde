/*
 * Turns package registry settings (RegistryEntry) into display text, checks them before a package
 * is built, maps "Default user" settings onto HKU\.DEFAULT, converts their data text into .NET
 * values, renders REG.EXE command previews, and reads .reg files into new entries. Data is kept as
 * text throughout: ValidateData, ParseData and the .reg importer share the same conventions of
 * decimal or 0x numbers, space-separated hex pairs for binary and newline-separated lines for
 * multi-strings, all read by TryParseNumber, TryParseHex and SplitLines. The importer decodes
 * bytes by BOM, joins continuation lines, then walks the lines tracking the current key. Nothing
 * here holds mutable state; ProtectedKeys is a read-only list.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>Registry settings in packages: names, validation, REG.EXE previews and .reg file import.</summary>
public static class RegistryTools
{
    /// <summary>Keys that Windows owns; a package may not delete them.</summary>
    private static readonly string[] ProtectedKeys =
    [
        @"SOFTWARE\Microsoft",
        @"SOFTWARE\Microsoft\Windows",
        @"SOFTWARE\Microsoft\Windows NT",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion",
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
        @"SOFTWARE\Classes",
        @"SYSTEM\CurrentControlSet",
        @"SYSTEM\CurrentControlSet\Services",
        @"SYSTEM\CurrentControlSet\Control",
        @"SYSTEM\CurrentControlSet\Enum",
        @"SAM",
        @"SECURITY",
    ];

    // ---------------------------------------------------------------------
    // Names
    // ---------------------------------------------------------------------

    public static string HiveName(RegistryHive h) => h switch
    {
        RegistryHive.LocalMachine        => "HKLM",
        RegistryHive.ClassesRoot         => "HKCR",
        RegistryHive.Users               => "HKU",
        _                                => "HKCU (default user)",
    };

    /// <summary>
    /// Preview passes this name straight to REG.EXE as the /t argument; any type not matched,
    /// Binary included, is reported as REG_BINARY.
    /// </summary>
    public static string TypeName(RegistryValueType t) => t switch
    {
        RegistryValueType.String         => "REG_SZ",
        RegistryValueType.ExpandString   => "REG_EXPAND_SZ",
        RegistryValueType.DWord          => "REG_DWORD",
        RegistryValueType.QWord          => "REG_QWORD",
        RegistryValueType.MultiString    => "REG_MULTI_SZ",
        _                                => "REG_BINARY",
    };

    /// <summary>
    /// Any action other than SetValue or DeleteValue is reported as "Delete key".
    /// </summary>
    public static string ActionName(RegistryAction a) => a switch
    {
        RegistryAction.SetValue    => "Set value",
        RegistryAction.DeleteValue => "Delete value",
        _                          => "Delete key",
    };

    // ---------------------------------------------------------------------
    // Where each setting really lands on a PC
    //
    // HKCU would be the account the service runs as, so a "Default user" setting
    // is written below HKU\.DEFAULT instead.
    // ---------------------------------------------------------------------

    /// <summary>The key path written on the target. For "Default user" it is placed below .DEFAULT.</summary>
    public static string EffectiveKeyPath(RegistryEntry e)
    {
        // Whitespace and outer backslashes are stripped before the prefix is added, so "
        // \Software\Vendor\ " with the default-user hive becomes ".DEFAULT\Software\Vendor" rather
        // than ".DEFAULT\\Software\Vendor\".
        var key = (e.KeyPath ?? "").Trim().Trim('\\');
        if (e.Hive != RegistryHive.CurrentUserDefault) return key;
        // An empty key path targets .DEFAULT itself.
        return key.Length == 0 ? ".DEFAULT" : ".DEFAULT\\" + key;
    }

    /// <summary>The hive the setting is applied to on the target.</summary>
    public static RegistryHive EffectiveHive(RegistryEntry e)
        => e.Hive == RegistryHive.CurrentUserDefault ? RegistryHive.Users : e.Hive;

    // ---------------------------------------------------------------------
    // Validation - cheap, offline, run before a package is built.
    // ---------------------------------------------------------------------

    /// <summary>Null when the entry is well formed; otherwise the reason, written for a non-technical user.</summary>
    public static string? Validate(RegistryEntry e)
    {
        // Only whitespace is trimmed here, so leading or trailing backslashes survive for the next
        // check to reject, unlike EffectiveKeyPath, which strips them.
        var path = (e.KeyPath ?? "").Trim();
        if (path.Length == 0) return "Type the key path (for example SOFTWARE\\Vendor\\App).";

        if (path.StartsWith('\\') || path.EndsWith('\\'))
            return "The key path must not start or end with a backslash.";
        // Two backslashes in a row would give an empty key name between them.
        if (path.Contains(@"\\"))
            return "The key path has an empty part (two backslashes in a row).";

        // Matches any path starting with HKEY_, or HKLM, HKCU, HKCR or HKU followed by a word
        // boundary, in any case: "hklm\SOFTWARE" and "HKU" are rejected, while "HKUApps" passes
        // because a letter follows HKU.
        if (Regex.IsMatch(path, @"^(HKEY_|HK(LM|CU|CR|U)\b)", RegexOptions.IgnoreCase))
            return "Leave the hive name out of the key path. Pick the hive in the Hive box instead.";

        // char.IsControl covers the null character as well as tabs, newlines and other control
        // characters.
        if (path.IndexOf('\0') >= 0 || path.Any(char.IsControl))
            return "The key path contains characters that are not allowed.";

        // Each key name is limited to 255 characters, and the whole path is capped as well.
        if (path.Split('\\').Any(s => s.Length > 255))   return "A key name is longer than 255 characters.";
        // The per-name 255 check runs first, so a path of many short names fails only on this
        // total of 1000 characters.
        if (path.Length > 1000)                          return "The key path is too long.";

        // Key deletion returns before any value-name or data checks, because those fields play no
        // part in deleting a key.
        if (e.Action == RegistryAction.DeleteKey)
        {
            // Deleting a top-level key would wipe a whole area, so at least two levels are required.
            if (path.Split('\\').Length < 2 && e.Hive != RegistryHive.CurrentUserDefault
                                            && e.Hive != RegistryHive.Users)
                return "Delete key needs at least two levels (for example SOFTWARE\\Vendor). " +
                       "A whole top-level key cannot be deleted.";
            // Under HKU the first name is a user SID or .DEFAULT, so a single name would remove a
            // whole user hive.
            if (path.Split('\\').Length < 2 && e.Hive == RegistryHive.Users)
                return "Delete key needs a path below the user's SID (for example S-1-5-21-...\\Software\\Vendor).";
            // The check uses the path as typed, not the effective one: "Software" alone is
            // rejected even though it would land at .DEFAULT\Software.
            if (e.Hive == RegistryHive.CurrentUserDefault && path.Split('\\').Length < 2)
                return "Delete key needs at least two levels (for example Software\\Vendor).";
            // Only HKLM paths are compared, and only for an exact case-insensitive match, so
            // SOFTWARE\Microsoft is refused while a deeper path such as SOFTWARE\Microsoft\Office
            // passes.
            if (e.Hive == RegistryHive.LocalMachine && ProtectedKeys.Any(k => string.Equals(k, path, StringComparison.OrdinalIgnoreCase)))
                return $"HKLM\\{path} is a protected Windows key and cannot be deleted by a package.";
            return null;
        }

        // The (Default) value has no name, so the name checks apply only to named values.
        if (!e.IsDefaultValue)
        {
            if (string.IsNullOrEmpty(e.ValueName))
                return "Type the value name, or tick \"(Default) value\".";
            // 16,383 characters is the registry's limit on a value name.
            if (e.ValueName.Length > 16383)
                return "The value name is longer than 16,383 characters.";
            if (e.ValueName.IndexOf('\0') >= 0)
                return "The value name contains a character that is not allowed.";
        }

        // Deleting a value needs no type or data, so nothing further is checked.
        if (e.Action == RegistryAction.DeleteValue) return null;

        if (e.IsDefaultValue && e.ValueType is not (RegistryValueType.String or RegistryValueType.ExpandString))
            return "The (Default) value can only be REG_SZ or REG_EXPAND_SZ.";

        // Type and data are left to ValidateData, which the editor can also call on its own.
        return ValidateData(e.ValueType, e.Data);
    }

    /// <summary>Null when the data text fits the type, otherwise the reason.</summary>
    public static string? ValidateData(RegistryValueType type, string? data)
    {
        // Null data is treated as empty text: valid for string types and binary, invalid for
        // numbers and multi-strings.
        data ??= "";
        switch (type)
        {
            case RegistryValueType.String:
            case RegistryValueType.ExpandString:
                return data.IndexOf('\0') < 0 ? null : "Text data cannot contain a null character.";

            case RegistryValueType.DWord:
                // "4294967296" fails and "0xFFFFFFFF" passes; the upper bound is uint.MaxValue.
                return TryParseNumber(data, uint.MaxValue, out _)
                    ? null
                    : "REG_DWORD data must be a whole number from 0 to 4294967295, or hex such as 0x1F (up to 8 digits).";

            case RegistryValueType.QWord:
                return TryParseNumber(data, ulong.MaxValue, out _)
                    ? null
                    : "REG_QWORD data must be a whole number from 0 to 18446744073709551615, or hex such as 0x1F (up to 16 digits).";

            case RegistryValueType.MultiString:
                // SplitLines drops trailing empty lines first, so "a\nb\n" counts as two lines,
                // while "a\n\nb" keeps the empty middle line and is rejected below. Empty data
                // yields no lines.
                var lines = SplitLines(data);
                if (lines.Count == 0) return "REG_MULTI_SZ needs at least one line (one string per line).";
                if (lines.Any(l => l.Length == 0)) return "REG_MULTI_SZ cannot contain an empty line.";
                return lines.Any(l => l.IndexOf('\0') >= 0) ? "Strings cannot contain a null character." : null;

            default:
                // Binary and any other type are checked as hex bytes; TryParseHex supplies the
                // exact reason on failure.
                return TryParseHex(data, out _, out var problem) ? null : problem;
        }
    }

    /// <summary>The lines of a multi-string block, with a trailing empty line removed so it is not stored as a blank string.</summary>
    public static List<string> SplitLines(string? data)
    {
        // CRLF and lone CR are turned into LF before splitting, so "a\r\nb\r\n" gives "a", "b", ""
        // and then the loop removes every trailing empty line, not only the last one. Null or
        // empty input ends as an empty list.
        var lines = (data ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    /// <summary>Reads an unsigned number written as decimal or as 0x hex, no larger than <paramref name="max"/>.</summary>
    public static bool TryParseNumber(string? text, ulong max, out ulong value)
    {
        value = 0;
        // Surrounding whitespace is ignored, but empty text is not read as zero.
        text = (text ?? "").Trim();
        if (text.Length == 0) return false;

        // The prefix is matched in any case ("0X1f" works). Without it the text must be ASCII
        // digits only, so "+5", "-1" and "1,000" fail, and a decimal too large for ulong fails in
        // TryParse itself.
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            var hex = text[2..];
            // "0x" alone and anything whose length or digits do not fit are both invalid.
            if (hex.Length == 0 || hex.Length > 16) return false;
            // AllowHexSpecifier allows no spaces or prefix, so "0x 1F" fails. Sixteen digits
            // always fit in ulong; the max check then does the real limiting, so "0x100000000" is
            // rejected as a DWORD but accepted as a QWORD.
            return ulong.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)
                   && value <= max;
        }

        // Decimal: digits only, so signs and letters are rejected.
        return text.All(char.IsAsciiDigit)
               && ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value)
               && value <= max;
    }

    /// <summary>
    /// Reads a binary value typed as hex pairs (commas, spaces, colons and 0x prefixes are tolerated).
    /// On failure the reason is returned in <paramref name="problem"/>.
    /// </summary>
    public static bool TryParseHex(string? text, out byte[] bytes, out string? problem)
    {
        bytes = [];
        problem = null;
        // Whitespace, commas, colons, hyphens and every "0x" are removed in one pass, in any case:
        // "0x01, 0xAF:3c" becomes "01AF3c".
        var clean = Regex.Replace(text ?? "", @"[\s,:\-]|0x", "", RegexOptions.IgnoreCase);
        // An empty binary value is accepted, with bytes left as an empty array.
        if (clean.Length == 0) return true;                              // an empty binary value is allowed
        // The length test runs before the digit test, so "ABC" is reported as an odd count and
        // "0G" as a bad digit.
        if (clean.Length % 2 != 0)
        {
            problem = "REG_BINARY data needs an even number of hex digits (two per byte, for example 01 AF 3C).";
            return false;
        }
        if (!Regex.IsMatch(clean, @"^[0-9A-Fa-f]+$"))
        {
            problem = "REG_BINARY data can only contain hex digits 0-9 and A-F (spaces, commas and colons are allowed between bytes).";
            return false;
        }
        // Each pair becomes one byte: "01AF3C" gives 0x01, 0xAF, 0x3C.
        bytes = Convert.FromHexString(clean);
        return true;
    }

    /// <summary>The value's data in .NET's own types, ready to hand to Registry.SetValue.</summary>
    public static object ParseData(RegistryEntry e) => e.ValueType switch
    {
        RegistryValueType.DWord      => (uint)(TryParseNumber(e.Data, uint.MaxValue, out var d) ? d : 0),
        RegistryValueType.QWord      => TryParseNumber(e.Data, ulong.MaxValue, out var q) ? q : 0,
        RegistryValueType.MultiString => SplitLines(e.Data).ToArray(),
        RegistryValueType.Binary     => TryParseHex(e.Data, out var b, out _) ? b : [],
        _                            => e.Data ?? "",
    };

    // ---------------------------------------------------------------------
    // Readable text and REG.EXE previews
    // ---------------------------------------------------------------------

    /// <summary>One readable line for the package view and the results list.</summary>
    public static string Describe(RegistryEntry e)
    {
        // The display name is used, so a default-user entry reads "HKCU (default user)" with its
        // path as typed, not the .DEFAULT path that is actually written.
        var hive = HiveName(e.Hive);
        var key  = (e.KeyPath ?? "").Trim();
        var view = e.View == RegistryView.Bit32 ? " [32-bit view]" : "";
        var name = e.IsDefaultValue ? "(Default)" : e.ValueName;
        // Any action other than the two deletions is described as setting a value.
        return e.Action switch
        {
            RegistryAction.DeleteValue => $"Delete value \"{name}\" from {hive}\\{key}{view}",
            RegistryAction.DeleteKey   => $"Delete key {hive}\\{key}{view}",
            _                          => $"Set \"{name}\" = {TypeName(e.ValueType)} {ShortData(e)} in {hive}\\{key}{view}",
        };
    }

    /// <summary>
    /// Multi-string lines are joined with " | ", string types are wrapped in quotes, and anything
    /// over 60 characters is cut to 57 plus "...", so a 100-character string shows as exactly 60
    /// characters.
    /// </summary>
    public static string ShortData(RegistryEntry e)
    {
        var d = e.ValueType == RegistryValueType.MultiString ? string.Join(" | ", SplitLines(e.Data)) : e.Data ?? "";
        if (e.ValueType is RegistryValueType.String or RegistryValueType.ExpandString or RegistryValueType.MultiString)
            d = "\"" + d + "\"";
        return d.Length > 60 ? d[..57] + "..." : d;
    }

    /// <summary>The equivalent REG.EXE command lines, one per entry.</summary>
    public static string Preview(IEnumerable<RegistryEntry> entries)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var e in entries)
        {
            // Both HKU and the default-user hive print as HKU; for the latter the key goes through
            // EffectiveKeyPath, so "Software\X" appears as HKU\.DEFAULT\Software\X.
            var hive = e.Hive == RegistryHive.LocalMachine ? "HKLM" : e.Hive == RegistryHive.ClassesRoot ? "HKCR" : "HKU";
            var key  = e.Hive == RegistryHive.CurrentUserDefault ? EffectiveKeyPath(e) : (e.KeyPath ?? "").Trim();
            var path = $@"{hive}\{key}";
            // Every command names its view explicitly; any view other than Bit32 is shown as
            // /reg:64.
            var view = e.View == RegistryView.Bit32 ? " /reg:32" : " /reg:64";
            // /ve is REG.EXE's switch for the unnamed (Default) value.
            var name = e.IsDefaultValue ? "/ve" : "/v \"" + e.ValueName + "\"";
            switch (e.Action)
            {
                // Deletions carry no type or data, and continue moves straight to the next entry.
                case RegistryAction.DeleteKey:
                    sb.AppendLine($"reg delete \"{path}\" /f{view}"); continue;
                case RegistryAction.DeleteValue:
                    sb.AppendLine($"reg delete \"{path}\" {name} /f{view}"); continue;
            }
            // REG.EXE takes REG_MULTI_SZ strings separated by the two characters \0 by default,
            // and REG_BINARY as a continuous run of hex digits, so the separators typed in the
            // editor are stripped.
            var data = e.ValueType switch
            {
                RegistryValueType.MultiString => string.Join(@"\0", SplitLines(e.Data ?? "")),
                RegistryValueType.Binary      => Regex.Replace(e.Data ?? "", @"[\s,:\-]|0x", "", RegexOptions.IgnoreCase),
                _                             => e.Data ?? "",
            };
            sb.AppendLine($"reg add \"{path}\" {name} /t {TypeName(e.ValueType)} /d \"{data}\" /f{view}");
        }
        // TrimEnd drops the final newline; no entries give an empty string.
        return sb.ToString().TrimEnd();
    }

    // ---------------------------------------------------------------------
    // .reg file import - pure parser, no Windows registry access.
    // ---------------------------------------------------------------------

    public sealed class RegImportResult
    {
        /// <summary>
        /// Entries are added in the order their lines appear in the file.
        /// </summary>
        public List<RegistryEntry> Entries { get; } = [];

        /// <summary>Lines the parser could not use, each with a readable reason.</summary>
        public List<string> Warnings { get; } = [];
    }

    /// <summary>Reads a .reg file, choosing the encoding from its BOM (UTF-16 LE, UTF-16 BE, UTF-8), otherwise Latin-1.</summary>
    public static RegImportResult ParseRegFile(byte[] file, RegistryView view = RegistryView.Bit64)
        => ParseReg(DecodeRegText(file), view);

    /// <summary>
    /// The byte-order mark is checked in order and then skipped, so it never reaches the parser as
    /// a character.
    /// </summary>
    private static string DecodeRegText(byte[] f)
    {
        if (f.Length >= 2 && f[0] == 0xFF && f[1] == 0xFE)
            return Encoding.Unicode.GetString(f, 2, f.Length - 2);
        if (f.Length >= 2 && f[0] == 0xFE && f[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(f, 2, f.Length - 2);
        if (f.Length >= 3 && f[0] == 0xEF && f[1] == 0xBB && f[2] == 0xBF)
            return Encoding.UTF8.GetString(f, 3, f.Length - 3);
        // Decoding cannot fail here, whatever the bytes are.
        return Encoding.Latin1.GetString(f);   // no BOM: every byte maps to one character
    }

    /// <summary>
    /// Parses the body of a .reg file: backslash continuations are joined, supported keys and values become entries,
    /// and every line that cannot be used is reported as a readable warning instead of being imported.
    /// </summary>
    public static RegImportResult ParseReg(string text, RegistryView view = RegistryView.Bit64)
    {
        var r = new RegImportResult();

        // Join lines whose content ends in a backslash (binary and multi-string continuations).
        var raw = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // Lines holds the joined logical lines; cur collects a value that is still being
        // continued, and joining says the previous line ended in a backslash.
        var lines = new List<string>();
        var cur = new StringBuilder();
        bool joining = false;
        foreach (var ln in raw)
        {
            // The first line of a value is fully trimmed; continuation lines only lose their
            // indentation.
            var t = joining ? ln.TrimStart() : ln.Trim();
            // A \ at the end only joins value lines, never the [key] lines around them.
            bool valueLine = (t.StartsWith('"') || t.StartsWith('@')) && t.Contains("=hex", StringComparison.OrdinalIgnoreCase);
            // Once joining starts, every following line is appended whatever it looks like, until
            // one does not end in a backslash: "\"a\"=hex:01,02,\" then "  03" becomes
            // "\"a\"=hex:01,02,03".
            if (joining || valueLine)
            {
                if (t.EndsWith('\\')) { cur.Append(t[..^1].TrimEnd()); joining = true; }
                else { cur.Append(t); lines.Add(cur.ToString()); cur.Clear(); joining = false; }
            }
            else
            {
                lines.Add(t);          // key and comment lines are left alone for readable warnings
            }
        }
        // A file that ends mid-continuation still keeps what was collected.
        if (cur.Length > 0) lines.Add(cur.ToString());

        // A null hive means there is no usable key, so value lines are warned about instead of
        // imported; it is cleared after a malformed, unsupported or deleted key.
        RegistryHive? currentHive = null;
        string? currentKey = null;
        int lineNo = 0;

        foreach (var line in lines)
        {
            lineNo++;
            if (line.Length == 0) continue;
            if (line.StartsWith(';')) continue;                                   // comment
            // Skips the "Windows Registry Editor Version 5.00" header line.
            if (line.StartsWith("Windows Registry Editor", StringComparison.OrdinalIgnoreCase)) continue;
            if (line.StartsWith("REGEDIT", StringComparison.OrdinalIgnoreCase)) continue;       // REGEDIT4

            // ---------------- [key] lines ----------------
            if (line.StartsWith('['))
            {
                // The last ']' is used, so text after it on the line is ignored.
                int end = line.LastIndexOf(']');
                if (end < 0) { r.Warnings.Add($"Skipped a malformed key line: {line}"); currentHive = null; continue; }
                var inner = line[1..end];
                // A leading '-' inside the brackets is the .reg syntax for deleting the key.
                bool deleteKey = inner.StartsWith('-');
                if (deleteKey) inner = inner[1..];
                if (!TrySplitHive(inner, out var hive, out var subKey))
                {
                    r.Warnings.Add($"Skipped a key in an unsupported hive: {inner}");
                    currentHive = null;
                    continue;
                }
                currentHive = hive;
                currentKey = subKey;
                // The deletion becomes its own entry, and clearing the hive stops later value
                // lines from being attached to a key that is being removed.
                if (deleteKey)
                {
                    r.Entries.Add(new RegistryEntry
                    { Action = RegistryAction.DeleteKey, Hive = hive, KeyPath = subKey, View = view });
                    currentHive = null;
                }
                continue;
            }

            // ---------------- value lines ----------------
            if (currentHive is null) { r.Warnings.Add($"Skipped a value outside a supported key: {Trunc(line)}"); continue; }

            string name;
            bool isDefault = false;
            string rest;
            if (line.StartsWith('@'))
            {
                isDefault = true;
                name = "";
                // '@' is the .reg form of the (Default) value.
                rest = line[1..].TrimStart();
            }
            else if (line.StartsWith('"'))
            {
                // Reads the quoted name up to the first unescaped quote; a backslash takes the
                // next character literally, so "a\"b" gives a"b and "\\" gives one backslash.
                int nameEnd = 1;
                var nb = new StringBuilder();
                while (nameEnd < line.Length && line[nameEnd] != '"')
                {
                    if (line[nameEnd] == '\\' && nameEnd + 1 < line.Length) nameEnd++;
                    nb.Append(line[nameEnd]);
                    nameEnd++;
                }
                // Reaching the end of the line means the closing quote is missing.
                if (nameEnd >= line.Length) { r.Warnings.Add($"Skipped a malformed value line: {Trunc(line)}"); continue; }
                name = nb.ToString();
                rest = line[(nameEnd + 1)..].TrimStart();
            }
            else
            {
                r.Warnings.Add($"Skipped an unrecognised line: {Trunc(line)}");
                continue;
            }

            // Every value line must have '=' right after the name, spaces aside.
            if (!rest.StartsWith('=')) { r.Warnings.Add($"Skipped a malformed value line: {Trunc(line)}"); continue; }
            var val = rest[1..].Trim();

            // Each entry takes the current key and the view passed to ParseReg; type and data are
            // filled in below.
            var entry = new RegistryEntry
            {
                Hive = currentHive.Value,
                KeyPath = currentKey!,
                ValueName = name,
                IsDefaultValue = isDefault,
                View = view,
            };

            // "-" as the data is the .reg syntax for deleting the value.
            if (val == "-") { entry.Action = RegistryAction.DeleteValue; r.Entries.Add(entry); continue; }

            if (val.StartsWith('"'))
            {
                entry.ValueType = RegistryValueType.String;
                entry.Data = Unquote(val);
            }
            else if (val.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
            {
                // The text after "dword:" is read as hex and stored as decimal text, the form
                // ValidateData and ParseData expect: dword:0000001f gives "31".
                entry.ValueType = RegistryValueType.DWord;
                if (!uint.TryParse(val[6..].Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var dw))
                { r.Warnings.Add($"Skipped a bad dword: {Trunc(line)}"); continue; }
                entry.Data = dw.ToString(CultureInfo.InvariantCulture);
            }
            else if (val.StartsWith("hex", StringComparison.OrdinalIgnoreCase))
            {
                var colon = val.IndexOf(':');
                if (colon < 0) { r.Warnings.Add($"Skipped a bad hex value: {Trunc(line)}"); continue; }
                // The kind is the text between "hex" and the colon: "" for hex:, "(2)" for
                // hex(2):, and so on.
                var kind = val[3..colon].Trim().ToLowerInvariant();
                if (!TryParseHex(val[(colon + 1)..].Replace(",", " "), out var bytes, out _))
                { r.Warnings.Add($"Skipped a bad hex value: {Trunc(line)}"); continue; }
                // The numbers in brackets are registry type codes: 2 REG_EXPAND_SZ, 7
                // REG_MULTI_SZ, 4 REG_DWORD, b REG_QWORD; any other code is warned about and
                // skipped.
                switch (kind)
                {
                    // Binary data is stored as uppercase pairs separated by spaces (bytes 01 af
                    // give "01 AF"), the same text TryParseHex reads back.
                    case "":      entry.ValueType = RegistryValueType.Binary; entry.Data = string.Join(" ", Convert.ToHexString(bytes).Chunk(2).Select(c => new string(c))); break;
                    // The bytes are UTF-16 text ending in a null, which is trimmed.
                    case "(2)":   entry.ValueType = RegistryValueType.ExpandString; entry.Data = Utf16Z(bytes).TrimEnd('\0'); break;
                    // Strings are joined with "\n", the separator SplitLines uses when the value
                    // is checked or written.
                    case "(7)":   entry.ValueType = RegistryValueType.MultiString; entry.Data = string.Join("\n", SplitNulls(Utf16Z(bytes))); break;
                    // A DWORD must be exactly 4 bytes and a QWORD exactly 8; other lengths are
                    // warned about, not padded.
                    case "(4)":   if (bytes.Length != 4) { r.Warnings.Add($"Skipped a bad dword: {Trunc(line)}"); continue; }
                                   entry.ValueType = RegistryValueType.DWord;  entry.Data = BitConverter.ToUInt32(bytes, 0).ToString(CultureInfo.InvariantCulture); break;
                    case "(b)":   if (bytes.Length != 8) { r.Warnings.Add($"Skipped a bad qword: {Trunc(line)}"); continue; }
                                   entry.ValueType = RegistryValueType.QWord;  entry.Data = BitConverter.ToUInt64(bytes, 0).ToString(CultureInfo.InvariantCulture); break;
                    default:      r.Warnings.Add($"Skipped a value with the unsupported type hex{kind}: {Trunc(line)}"); continue;
                }
            }
            else
            {
                r.Warnings.Add($"Skipped a value with an unknown format: {Trunc(line)}");
                continue;
            }
            r.Entries.Add(entry);
        }
        return r;
    }

    /// <summary>
    /// A multi-string block ends in two nulls, so all trailing empty pieces go: "a\0b\0\0" gives
    /// "a" and "b".
    /// </summary>
    private static List<string> SplitNulls(string s)
    {
        var list = s.Split('\0').ToList();
        while (list.Count > 0 && list[^1].Length == 0) list.RemoveAt(list.Count - 1);   // drop the block's final terminator
        return list;
    }
    private static string Utf16Z(byte[] b) => Encoding.Unicode.GetString(b);
    /// <summary>
    /// Keeps warnings readable: a line over 70 characters is cut to 67 plus "...".
    /// </summary>
    private static string Trunc(string s) => s.Length <= 70 ? s : s[..67] + "...";

    /// <summary>A quoted .reg string, with regedit escapes turned back into what they stand for.</summary>
    private static string Unquote(string s)
    {
        var sb = new StringBuilder();
        // Starts at index 1 to skip the opening quote and stops at the first unescaped quote,
        // ignoring anything after it; "\"C:\\\\Temp\"" gives C:\Temp.
        for (int i = 1; i < s.Length; i++)
        {
            char c = s[i];
            // A backslash at the very end has no character to escape and is kept as it is.
            if (c == '\\' && i + 1 < s.Length) { sb.Append(s[++i]); continue; }   // \\ -> \   \" -> "
            if (c == '"') break;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>"HKEY_LOCAL_MACHINE\SOFTWARE\X" -> (LocalMachine, "SOFTWARE\X"). False for a hive that cannot travel.</summary>
    private static bool TrySplitHive(string full, out RegistryHive hive, out string sub)
    {
        hive = RegistryHive.LocalMachine;
        sub = "";
        // A bare hive name such as "HKLM" gives an empty subkey.
        int slash = full.IndexOf('\\');
        var name = slash < 0 ? full : full[..slash];
        sub = slash < 0 ? "" : full[(slash + 1)..];
        // Long and short hive names are both accepted in any case.
        switch (name.ToUpperInvariant())
        {
            case "HKEY_LOCAL_MACHINE": case "HKLM": hive = RegistryHive.LocalMachine; return true;
            case "HKEY_CLASSES_ROOT":  case "HKCR": hive = RegistryHive.ClassesRoot; return true;
            case "HKEY_USERS":         case "HKU":  hive = RegistryHive.Users; return true;
            case "HKEY_CURRENT_USER":  case "HKCU":
                // HKCU describes the exporting account, so it is imported as the default user.
                hive = RegistryHive.CurrentUserDefault;
                return true;
            // Any other hive, HKEY_CURRENT_CONFIG included, makes the caller skip the key with a
            // warning.
            default: return false;
        }
    }
}
