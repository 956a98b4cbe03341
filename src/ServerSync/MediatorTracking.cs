using BepInEx.Configuration;

namespace ServerSync
{
    [JetBrains.Annotations.PublicAPI]
    internal abstract class OwnConfigEntryBase
    {
        public object LocalBaseValue;//value to save locally rather than current one


        public bool SynchronizedConfig = true;

        public abstract ConfigEntryBase BaseConfig { get; }
    }

    /// <summary>
    /// Wrapper for config value so that local base value can be changed 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [JetBrains.Annotations.PublicAPI]
    internal class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            SourceConfig = sourceConfig;
        }


        public override ConfigEntryBase BaseConfig => SourceConfig;

        public T Value
        {
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }

        public void AssignLocalValue(T value)
        {
            // With no local base value set, the live config value is written; otherwise only the
            // stored local base changes.
            bool shouldAssignConfig = LocalBaseValue == null;


            if (shouldAssignConfig)
                Value = value;
            else
                LocalBaseValue = value;

        }
    }

    /// <summary>
    /// Sync one value that's different on server and client 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [JetBrains.Annotations.PublicAPI]
    internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        public T Value
        {
            get => (T)BoxedValue;
            set => BoxedValue = value;
        }

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default(T), int priority = 0)
            : base(configSync, identifier, typeof(T), priority)
        {
            // The initial value goes through the setter into BoxedValue.
            Value = value;
        }

        public void AssignLocalValue(T value)
        {
            // When localIsOwner is false the value is kept as LocalBaseValue and the live value
            // stays as it is.
            bool shouldAssignConfig = localIsOwner;

            if (shouldAssignConfig)
                Value = value;
            else
                LocalBaseValue = value;

        }
    }

    /// <summary>
    /// Attributes read by the config manager
    /// </summary>
    internal class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable, and false unless set.
        /// </summary>
        [JetBrains.Annotations.UsedImplicitly] public bool? ReadOnly = false;
    }


}
