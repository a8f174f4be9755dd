// Stand-in for MelonLoader, the mod loader, which no registry serves: the mod's base class and
// info attribute, a console logger, the UserData folder, and preferences that keep their
// categories and entries in memory and raise change events. Loading mods and running frames is
// the host's part.
using System;
using System.Collections.Generic;

namespace MelonLoader
{
    /// <summary>
    /// Names the mod type of an assembly; the loader reads it to find the mod.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string? author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        /// <summary>
        /// Set by the loader to a logger named after the mod.
        /// </summary>
        public MelonLogger.Instance LoggerInstance { get; set; } = null!;

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Writes each line to the console under the mod's name.
        /// </summary>
        public sealed class Instance
        {
            private readonly string name;

            public Instance(string name) => this.name = name;

            public void Msg(string message) => Console.WriteLine($"[{name}] {message}");
            public void Warning(string message) => Console.WriteLine($"[{name}] [Warning] {message}");
        }
    }

    public static class MelonPreferences
    {
        /// <summary>
        /// Every category created so far, as the settings menu lists them.
        /// </summary>
        public static List<MelonPreferences_Category> Categories { get; } = new();

        /// <summary>
        /// Returns the category with this identifier, creating it the first time.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            MelonPreferences_Category? category = Categories.Find(existing => existing.Identifier == identifier);
            if (category == null) Categories.Add(category = new MelonPreferences_Category(identifier, displayName));
            return category;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier;
            DisplayName = displayName;
        }

        public string Identifier { get; }
        public string DisplayName { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new();

        /// <summary>
        /// An entry created again under the same identifier replaces the earlier one, and with it
        /// the earlier subscribers.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description)
        {
            Entries.RemoveAll(entry => entry.Identifier == identifier);
            var created = new MelonPreferences_Entry<T>(identifier, default_value, display_name, description);
            Entries.Add(created);
            return created;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        private protected MelonPreferences_Entry(string identifier, string displayName, string description)
        {
            Identifier = identifier;
            DisplayName = displayName;
            Description = description;
        }

        public string Identifier { get; }
        public string DisplayName { get; }
        public string Description { get; }
        /// <summary>
        /// The value as an object, for a settings menu that edits entries of any type.
        /// </summary>
        public abstract object? BoxedValue { get; set; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T value;

        internal MelonPreferences_Entry(string identifier, T defaultValue, string displayName, string description)
            : base(identifier, displayName, description)
        {
            DefaultValue = value = defaultValue;
        }

        public T DefaultValue { get; }
        public MelonEvent<T, T> OnEntryValueChanged { get; } = new();

        /// <summary>
        /// A different value raises OnEntryValueChanged with the old and the new value.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T old = this.value;
                this.value = value;
                OnEntryValueChanged.Invoke(old, value);
            }
        }

        public override object? BoxedValue { get => Value; set => Value = (T)value!; }
    }

    public sealed class MelonEvent<T1, T2>
    {
        private readonly List<Action<T1, T2>> subscribers = new();

        public void Subscribe(Action<T1, T2> action) => subscribers.Add(action);

        internal void Invoke(T1 first, T2 second)
        {
            foreach (Action<T1, T2> subscriber in subscribers.ToArray()) subscriber(first, second);
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// The loader's UserData folder beside the game; the host sets it.
        /// </summary>
        public static string UserDataDirectory { get; set; } = "";
    }
}
