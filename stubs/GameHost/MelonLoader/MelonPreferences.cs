// Stand-in for MelonLoader's preferences: categories and entries kept in memory; SaveToFile writes them as text into the UserData folder,
// read back when MelonLoader starts, and a created entry takes its saved value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        /// <summary>
        /// Each category is kept in memory for the life of the process, so the same identifier
        /// always returns the same instance.
        /// </summary>
        internal static readonly List<MelonPreferences_Category> Categories = new();
        // The values the file held when MelonLoader started, by category and entry.
        private static readonly Dictionary<(string Category, string Entry), string> Saved = new();

        // As MelonLoader starts: no category made yet, and the file's values read.
        internal static void Load()
        {
            Categories.Clear();
            Saved.Clear();
            if (!File.Exists(FilePath)) return;
            string category = null;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                int at = line.IndexOf(" = ", StringComparison.Ordinal);
                if (line.StartsWith('[') && line.EndsWith(']')) category = line[1..^1];
                else if (category != null && at > 0) Saved[(category, line[..at])] = line[(at + 3)..];
            }
        }

        internal static T SavedOr<T>(string category, string entry, T fallback)
        {
            if (!Saved.TryGetValue((category, entry), out var text)) return fallback;
            // Only enums and types that Convert.ChangeType can handle come back from the file,
            // unlike MelonLoader, which reads values through its TOML mapping.
            return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            var found = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (found == null) Categories.Add(found = new MelonPreferences_Category(identifier, displayName ?? identifier));
            return found;
        }

        public static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        internal static void Save()
        {
            var text = new StringBuilder();
            foreach (var category in Categories)
            {
                text.Append('[').Append(category.Identifier).Append("]\n");
                foreach (var entry in category.Entries)
                    text.Append(entry.Identifier).Append(" = ").Append(Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, text.ToString());
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        internal MelonPreferences_Category(string identifier, string displayName) { Identifier = identifier; DisplayName = displayName; }
        public string Identifier { get; }
        public string DisplayName { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null, bool is_hidden = false)
        {
            if (Entries.FirstOrDefault(e => e.Identifier == identifier) is { } found)
                return found as MelonPreferences_Entry<T> ?? throw new InvalidOperationException($"{identifier} holds another type");
            var entry = new MelonPreferences_Entry<T>(this, identifier, default_value, display_name ?? identifier, description, is_hidden);
            entry.Value = MelonPreferences.SavedOr(Identifier, identifier, default_value);
            Entries.Add(entry);
            return entry;
        }

        public void SaveToFile(bool printmsg = true)
        {
            MelonPreferences.Save();
            if (printmsg) MelonLogger.Msg("Preferences saved to " + MelonPreferences.FilePath);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public MelonPreferences_Category Category { get; protected init; }
        public string Identifier { get; protected init; }
        public string DisplayName { get; protected init; }
        public string Description { get; protected init; }
        public bool IsHidden { get; protected init; }
        public abstract object BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, T value, string displayName, string description, bool hidden)
        {
            Category = category; Identifier = identifier; DefaultValue = Value = value;
            DisplayName = displayName; Description = description; IsHidden = hidden;
        }
        public T Value { get; set; }
        public T DefaultValue { get; }
        public override object BoxedValue => Value;
        public void ResetToDefault() => Value = DefaultValue;
    }
}
