/*
 * Builds a case-insensitive table of a remote machine's environment variables, loads it on the
 * first Lookup and reuses it after that. Load fills the table in layers: OS details from the WMI
 * executor, then machine variables, then program and profile folders from the registry, then
 * %name% expansion between entries, and finally drive-based folder defaults. Layers that assign by
 * index override earlier ones, while the machine-variable layer only adds names not yet present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AutoDeployKit.Models;
namespace AutoDeployKit.Services;
internal sealed class TargetEnvironment
{
    private readonly WmiRemoteExecutor _wmi;
    /// <summary>
    /// Null until the first Lookup, then kept for the life of the instance, so later changes on the
    /// target are not seen.
    /// </summary>
    private Dictionary<string, string>? _vars;

    public TargetEnvironment(WmiRemoteExecutor wmi)
    {
        _wmi = wmi;
    }

    public string? Lookup(string name)
    {
        _vars ??= Load();
        // Unknown names return null rather than throwing, and matching ignores case, so "WINDIR"
        // finds "windir".
        return _vars.TryGetValue(name, out var v) ? v : null;
    }

    private Dictionary<string, string> Load()
    {
        var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var reg = _wmi.OpenRegistry(64);

        // System root and drive from WMI, falling back to a registry read.
        string? systemRoot = null;
        string? systemDrive = null;
        string? computerName = null;
        try
        {
            (systemRoot, systemDrive, computerName) = _wmi.GetOsInfo();
        }
        catch
        {
            // Ignore WMI failure and use registry fallback.
        }
        systemRoot ??= reg.GetString(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "SystemRoot");
        if (systemRoot != null)
        {
            vars["SystemRoot"] = systemRoot;
            vars["windir"] = systemRoot;
            // Derives the drive from the root when WMI gave none, e.g. "C:\Windows" gives "C:".
            systemDrive ??= systemRoot[..2];
        }
        if (systemDrive != null)
            vars["SystemDrive"] = systemDrive;
        if (computerName != null)
            vars["COMPUTERNAME"] = computerName;

        // Machine environment variables (Session Manager\Environment).
        const string envKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        foreach (var name in reg.EnumValueNames(RegistryHive.LocalMachine, envKey))
        {
            var raw = reg.GetString(RegistryHive.LocalMachine, envKey, name);
            // TryAdd keeps SystemRoot, windir, SystemDrive and COMPUTERNAME from the step above if
            // this key holds the same names. Raw values may still contain %tokens%, which the loop
            // below resolves.
            if (raw != null) vars.TryAdd(name, raw);
        }

        // Program/profile directories.
        void Add(string token, string key, string value)
        {
            var v = reg.GetString(RegistryHive.LocalMachine, key, value);
            // Blank or missing values are skipped, but a found value overwrites what the
            // machine-variable layer stored under that token.
            if (!string.IsNullOrWhiteSpace(v)) vars[token] = v;
        }
        Add("ProgramFiles", @"SOFTWARE\Microsoft\Windows\CurrentVersion", "ProgramFilesDir");
        Add("ProgramFiles(x86)", @"SOFTWARE\Microsoft\Windows\CurrentVersion", "ProgramFilesDir (x86)");
        Add("ProgramW6432", @"SOFTWARE\Microsoft\Windows\CurrentVersion", "ProgramW6432Dir");
        Add("CommonProgramFiles", @"SOFTWARE\Microsoft\Windows\CurrentVersion", "CommonFilesDir");
        Add("CommonProgramFiles(x86)", @"SOFTWARE\Microsoft\Windows\CurrentVersion", "CommonFilesDir (x86)");
        Add("ProgramData", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", "ProgramData");
        Add("ALLUSERSPROFILE", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", "ProgramData");
        Add("PUBLIC", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", "Public");

        // Expand any remaining %token% references (up to five passes).
        for (var pass = 0; pass < 5; pass++)
        {
            var changed = false;
            // Iterates a copy of the keys so the loop can write new values back into vars.
            foreach (var name in vars.Keys.ToList())
            {
                var val = vars[name];
                if (!val.Contains('%')) continue;
                // A token is replaced only when its value is known and already free of '%', so a
                // chain resolves one level per pass. With SystemRoot "C:\Windows",
                // "%SystemRoot%\system32" becomes "C:\Windows\system32"; unknown tokens stay as
                // written.
                var newVal = Regex.Replace(val, "%([^%]+)%", m =>
                    vars.TryGetValue(m.Groups[1].Value, out var repl) && !repl.Contains('%') ? repl : m.Value);
                if (newVal != val) { vars[name] = newVal; changed = true; }
            }
            // Stops as soon as a pass changes nothing; deeper chains stay partly unexpanded after
            // the last pass.
            if (!changed) break;
        }
        // Defaults are added after expansion and only for folders still missing, e.g. drive "C:"
        // gives "C:\Program Files".
        if (!vars.ContainsKey("ProgramFiles") && systemDrive != null) vars["ProgramFiles"] = systemDrive + @"\Program Files";
        if (!vars.ContainsKey("ProgramData") && systemDrive != null) { vars["ProgramData"] = systemDrive + @"\ProgramData"; vars["ALLUSERSPROFILE"] = systemDrive + @"\ProgramData"; }
        if (!vars.ContainsKey("PUBLIC") && systemDrive != null) vars["PUBLIC"] = systemDrive + @"\Users\Public";
        return vars;
    }
}
