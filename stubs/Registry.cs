/*
 * Stand-in for the Windows registry, for the tests on Linux only (Microsoft.Win32.Registry throws
 * PlatformNotSupportedException there). An in-memory tree of keys under HKEY_CURRENT_USER with
 * just the members that AppSettings and RegistryHelper call, plus DeleteSubKeyTree so that each
 * test can start clean. Names are case-insensitive, as in the registry; values are kept as given.
 * It is linked into the test project, never into the program.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Win32
{
    public enum RegistryValueKind { String, DWord }

    public enum RegistryValueOptions { None, DoNotExpandEnvironmentNames }

    public static class Registry
    {
        public static readonly RegistryKey CurrentUser = new RegistryKey("");
    }

    public sealed class RegistryKey : IDisposable
    {
        private static readonly Dictionary<string, Dictionary<string, object>> Keys =
            new(StringComparer.OrdinalIgnoreCase) { [""] = new(StringComparer.OrdinalIgnoreCase) };

        private readonly string _path;

        internal RegistryKey(string path) => _path = path;

        private string Child(string name) => _path.Length == 0 ? name.Trim('\\') : _path + "\\" + name.Trim('\\');

        private Dictionary<string, object> Values =>
            Keys.TryGetValue(_path, out var values) ? values : throw new InvalidOperationException("کلید حذف شده است.");

        public RegistryKey? OpenSubKey(string name, bool writable = false) =>
            Keys.ContainsKey(Child(name)) ? new RegistryKey(Child(name)) : null;

        public RegistryKey CreateSubKey(string name)
        {
            var path = "";
            foreach (var part in Child(name).Split('\\'))
            {
                path = path.Length == 0 ? part : path + "\\" + part;
                if (!Keys.ContainsKey(path))
                    Keys[path] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }
            return new RegistryKey(path);
        }

        public object? GetValue(string name, object? defaultValue = null,
            RegistryValueOptions options = RegistryValueOptions.None) =>
            Values.TryGetValue(name, out var value) ? value : defaultValue;

        public void SetValue(string name, object value, RegistryValueKind valueKind) => Values[name] = value;

        public string[] GetValueNames() => Values.Keys.ToArray();

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            if (!Values.Remove(name) && throwOnMissingValue)
                throw new ArgumentException("مقدار وجود ندارد.", nameof(name));
        }

        public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
        {
            var path = Child(name);
            var removed = Keys.Keys
                .Where(k => k.Equals(path, StringComparison.OrdinalIgnoreCase) ||
                            k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (removed.Count == 0 && throwOnMissingSubKey)
                throw new ArgumentException("کلید وجود ندارد.", nameof(name));
            removed.ForEach(k => Keys.Remove(k));
        }

        public void Dispose()
        {
        }
    }
}
