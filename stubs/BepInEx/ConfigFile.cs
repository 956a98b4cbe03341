// Stand-in for the loader's config file: binds entries to a real .cfg file (read, write, reload, change events).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BepInEx.Configuration
{
    public partial class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no entry is bound to yet: kept and written back.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public ICollection<ConfigDefinition> Keys => _entries.Keys.ToList();
        public int Count => _entries.Count;

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(key, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
            TryGetEntry(new ConfigDefinition(section, key), out entry);

        public bool Remove(ConfigDefinition key)
        {
            bool removed = _entries.Remove(key);
            if (removed && SaveOnConfigSet)
                Save();
            return removed;
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> typed)
                    return typed;
                // This stub throws ArgumentException on a type mismatch. BepInEx casts the
                // existing entry instead, so there a mismatch ends in InvalidCastException.
                throw new ArgumentException("The setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.TryGetValue(configDefinition, out string saved))
            {
                _orphans.Remove(configDefinition);
                entry.SetSerializedValue(saved);
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        // Kept out of line so a Harmony patch on it always takes effect.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reload()
        {
            // Orphans from earlier reads stay in place here. BepInEx clears its orphaned entries
            // at the start of each reload.
            _reloading = true;
            try
            {
                string section = "";
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int at = line.IndexOf('=');
                    if (at < 0)
                        continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, at).Trim());
                    string value = line.Substring(at + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                        entry.SetSerializedValue(value);
                    else
                        _orphans[definition] = value;
                }
            }
            finally
            {
                _reloading = false;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var all = _entries.Keys.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, _entries[d]))
                .Concat(_orphans.Keys.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, null)));
            using (var writer = new StreamWriter(ConfigFilePath, false, new System.Text.UTF8Encoding(false)))
            {
                if (_owner != null)
                {
                    writer.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    writer.WriteLine("## Plugin GUID: " + _owner.GUID);
                    writer.WriteLine();
                }
                foreach (var section in all.GroupBy(kv => kv.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    writer.WriteLine();
                    foreach (var kv in section.OrderBy(kv => kv.Key.Key, StringComparer.Ordinal))
                    {
                        if (kv.Value != null)
                        {
                            kv.Value.WriteDescription(writer);
                            writer.WriteLine(kv.Key.Key + " = " + kv.Value.GetSerializedValue());
                        }
                        else
                        {
                            writer.WriteLine(kv.Key.Key + " = " + _orphans[kv.Key]);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            // Here a handler that throws stops the handlers after it and passes the exception to
            // the caller. BepInEx calls each handler in turn and logs any exception it throws.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !_reloading)
                Save();
        }
    }
}
