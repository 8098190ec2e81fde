/*
 * Describes registry operations as an interface in which every member takes the hive, the 32- or
 * 64-bit view and a subkey path, so callers pick the view on each call. Only DeleteValue reports
 * an outcome, as a bool.
 */
using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>Reads and writes registry keys and values for registry packages.</summary>
public interface IRegistryProvider
{
    bool KeyExists(RegistryHive hive, RegistryView view, string subKey);

    void CreateKey(RegistryHive hive, RegistryView view, string subKey);

    void SetValue(RegistryHive hive, RegistryView view, string subKey, string valueName, RegistryValueType type, object data);

    bool DeleteValue(RegistryHive hive, RegistryView view, string subKey, string valueName);

    string[] EnumSubKeys(RegistryHive hive, RegistryView view, string subKey);

    void DeleteLeafKey(RegistryHive hive, RegistryView view, string subKey);
}
