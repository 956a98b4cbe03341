// Stand-in for the bundled config-sync library: the server's values of the added config entries and custom values reach the clients over one routed RPC per ConfigSync.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;

namespace ServerSync
{
    [JetBrains.Annotations.PublicAPI]
    internal class ConfigSync
    {
        private static readonly List<ConfigSync> All = new List<ConfigSync>();

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        /// <summary>
        /// Version fields and ModRequired are only stored in this stub and nothing reads them,
        /// unlike ServerSync, which compares the client's version with the server's when a client
        /// connects and turns away a mismatched client when the mod is required.
        /// </summary>
        public bool ModRequired;

        /// False on a client once the server's values have been applied.
        public bool IsSourceOfTruth { get; private set; } = true;
        public bool InitialSyncDone { get; private set; }

        private readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();
        private readonly List<CustomSyncedValueBase> _customValues = new List<CustomSyncedValueBase>();
        private ZRoutedRpc _registeredOn;
        private bool _applying;

        public ConfigSync(string name)
        {
            Name = name;
            All.Add(this);
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            // Every entry added here goes into each package, whatever its SynchronizedConfig flag;
            // in ServerSync an entry with SynchronizedConfig set false keeps its local value
            // instead.
            _entries.Add(synced);
            configEntry.SettingChanged += (sender, args) => OnLocalChange();
            RegisterRpc();
            return synced;
        }

        internal void AddCustomValue(CustomSyncedValueBase value)
        {
            _customValues.Add(value);
            _customValues.Sort((a, b) => b.Priority.CompareTo(a.Priority));
            value.ValueChanged += OnLocalChange;
            RegisterRpc();
        }

        private string RpcName => Name + " ConfigSync";

        /// Registers the receiving end on the current routed RPC, once per instance.
        private void RegisterRpc()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registeredOn) return;
            rpc.Register<ZPackage>(RpcName, OnReceive);
            _registeredOn = rpc;
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private void OnLocalChange()
        {
            if (_applying || !IsSourceOfTruth || !IsServer || ZRoutedRpc.instance == null) return;
            SendTo(ZRoutedRpc.Everybody);
        }

        private void SendTo(long peer)
        {
            RegisterRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcName, Pack());
        }

        private ZPackage Pack()
        {
            var pkg = new ZPackage();
            pkg.Write(_entries.Count);
            foreach (OwnConfigEntryBase entry in _entries)
            {
                pkg.Write(entry.BaseConfig.Definition.Section);
                pkg.Write(entry.BaseConfig.Definition.Key);
                pkg.Write(entry.BaseConfig.GetSerializedValue());
            }
            pkg.Write(_customValues.Count);
            foreach (CustomSyncedValueBase value in _customValues)
            {
                pkg.Write(value.Identifier);
                pkg.Write(ToText(value.BoxedValue));
            }
            return pkg;
        }

        private void OnReceive(long sender, ZPackage pkg)
        {
            // Only the server's values count, and the server keeps its own.
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (IsServer || server == null || sender != server.m_uid) return;
            IsSourceOfTruth = false;
            _applying = true;
            try
            {
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string section = pkg.ReadString();
                    string key = pkg.ReadString();
                    string text = pkg.ReadString();
                    OwnConfigEntryBase entry = _entries.Find(e => e.BaseConfig.Definition.Section == section && e.BaseConfig.Definition.Key == key);
                    if (entry == null) continue;
                    ConfigFile file = entry.BaseConfig.ConfigFile;
                    // The server's value is used, not written into this client's file.
                    bool save = file.SaveOnConfigSet;
                    file.SaveOnConfigSet = false;
                    try
                    {
                        if (entry.LocalBaseValue == null) entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
                        entry.BaseConfig.SetSerializedValue(text);
                    }
                    finally { file.SaveOnConfigSet = save; }
                }
                count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string identifier = pkg.ReadString();
                    string text = pkg.ReadString();
                    CustomSyncedValueBase value = _customValues.Find(v => v.Identifier == identifier);
                    if (value == null) continue;
                    if (value.LocalBaseValue == null) value.LocalBaseValue = value.BoxedValue;
                    value.BoxedValue = FromText(text, value.Type);
                }
                InitialSyncDone = true;
            }
            finally { _applying = false; }
        }

        private static string ToText(object value)
        {
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// A new routed RPC (a new connection) gets every receiving end again.
        [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new Type[] { typeof(bool) })]
        private static class RegisterOnNewRpc
        {
            private static void Postfix()
            {
                foreach (ConfigSync sync in All) sync.RegisterRpc();
            }
        }

        /// The server sends its values to a peer once the peer has its character.
        [HarmonyPatch(typeof(ZNet), "RPC_CharacterID")]
        private static class SendOnConnect
        {
            private static void Postfix(ZRpc rpc)
            {
                if (!IsServer || ZRoutedRpc.instance == null) return;
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    if (peer == null || peer.m_rpc != rpc) continue;
                    foreach (ConfigSync sync in All)
                    {
                        if (sync.IsSourceOfTruth) sync.SendTo(peer.m_uid);
                    }
                }
            }
        }
    }

    /// One value that the server owns and the clients receive, next to the config entries.
    [JetBrains.Annotations.PublicAPI]
    internal abstract class CustomSyncedValueBase
    {
        public object LocalBaseValue;
        public readonly string Identifier;
        public readonly Type Type;
        public readonly int Priority;
        private readonly ConfigSync _configSync;
        private object _boxedValue;

        public event Action ValueChanged;

        protected bool localIsOwner => _configSync.IsSourceOfTruth;

        public object BoxedValue
        {
            get => _boxedValue;
            set
            {
                _boxedValue = value;
                ValueChanged?.Invoke();
            }
        }

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
        {
            _configSync = configSync;
            Identifier = identifier;
            Type = type;
            Priority = priority;
            configSync.AddCustomValue(this);
        }
    }
}
