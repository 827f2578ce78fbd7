// Plain stand-in for the host (MelonLoader), written from the mod's call sites; not MelonLoader's code.
// Mods get their lifecycle calls from StandIn.Engine; logging goes through StandIn.Output; preferences live in
// UserData/MelonPreferences.cfg under the current directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// downloadLink is accepted and dropped, while MelonLoader's attribute keeps it as
        /// DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            Type = type; Name = name; Version = version; Author = author;
        }
        public Type Type { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// developer and name are dropped, so no game is matched here, while MelonLoader keeps them
        /// and uses them to check the running game.
        /// </summary>
        public MelonGameAttribute(string developer = null, string name = null) { }
    }

    public abstract class MelonMod
    {
        /// <summary>Set by the loader (StandIn.Engine.AddMod) from the assembly's MelonInfo.</summary>
        public MelonInfoAttribute Info { get; set; }
        internal string DisplayName => Info?.Name ?? GetType().Name;
        public MelonLogger.Instance LoggerInstance => new(DisplayName);

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnDeinitializeMelon() { }
    }

    /// <summary>Prints "[Mod name] text" (warnings "[Mod name] [Warning] text") through StandIn.Output.</summary>
    public class MelonLogger
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string txt) => Print(NameOf(Assembly.GetCallingAssembly()), null, txt);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string txt) => Print(NameOf(Assembly.GetCallingAssembly()), "Warning", txt);

        /// <summary>The loaded mod whose assembly made the call, else "MelonLoader".</summary>
        static string NameOf(Assembly caller)
        {
            foreach (var mod in StandIn.Engine.Mods) if (mod.GetType().Assembly == caller) return mod.DisplayName;
            return "MelonLoader";
        }

        /// <summary>
        /// Lines carry no timestamp here, unlike MelonLoader's console and log lines.
        /// </summary>
        internal static void Print(string source, string level, string txt) =>
            StandIn.Output.Print(level == null ? $"[{source}] {txt}" : $"[{source}] [{level}] {txt}");

        public class Instance
        {
            readonly string name;
            public Instance(string name) => this.name = name;
            public void Msg(string txt) => Print(name, null, txt);
            public void Warning(string txt) => Print(name, "Warning", txt);
        }
    }

    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> categories = new();

        public static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var existing = GetCategory(identifier);
            if (existing != null) return existing;
            var category = new MelonPreferences_Category(identifier);
            categories.Add(category);
            return category;
        }

        public static MelonPreferences_Category GetCategory(string identifier) => categories.Find(c => c.Identifier == identifier);

        /// <summary>Re-reads the file into every created entry (values that fail to parse are left as they are).</summary>
        public static void Load()
        {
            var file = Read();
            foreach (var category in categories)
                foreach (var entry in category.Entries)
                    if (Find(file, category.Identifier, entry.Identifier) is { } raw) entry.TryParse(raw);
        }

        /// <summary>Writes every entry's current value into the file (other contents of the file are kept).</summary>
        public static void Save()
        {
            if (categories.Count == 0) return;
            var file = Read();
            foreach (var category in categories)
                foreach (var entry in category.Entries) Set(file, category.Identifier, entry.Identifier, entry.Serialize());
            Write(file);
        }

        /// <summary>Reads an entry's saved value, writing the default into the file when missing.</summary>
        internal static void Bind(MelonPreferences_Entry entry)
        {
            var file = Read();
            if (Find(file, entry.Category.Identifier, entry.Identifier) is { } raw && entry.TryParse(raw)) return;
            Set(file, entry.Category.Identifier, entry.Identifier, entry.Serialize());
            Write(file);
        }

        // The file: "[Category]" lines, then "Entry = value" lines (strings quoted); '#' starts a comment line.
        sealed class Section { public string Name; public List<KeyValuePair<string, string>> Items = new(); }

        static List<Section> Read()
        {
            var sections = new List<Section>();
            if (!File.Exists(FilePath)) return sections;
            Section current = null;
            foreach (var rawLine in File.ReadAllLines(FilePath))
            {
                var line = rawLine.Trim();
                // Only whole lines starting with '#' are skipped, so an unquoted '#' after a value
                // stays in the value, whereas the TOML that MelonLoader reads treats it as a
                // comment.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var name = line[1..^1].Trim();
                    current = sections.Find(s => s.Name == name);
                    if (current == null) sections.Add(current = new Section { Name = name });
                    continue;
                }
                int eq = line.IndexOf('=');
                if (current == null || eq <= 0) continue;
                current.Items.Add(new(line[..eq].Trim(), line[(eq + 1)..].Trim()));
            }
            return sections;
        }

        static string Find(List<Section> file, string category, string key)
        {
            var section = file.Find(s => s.Name == category);
            if (section == null) return null;
            for (int i = section.Items.Count - 1; i >= 0; i--) if (section.Items[i].Key == key) return section.Items[i].Value;
            return null;
        }

        static void Set(List<Section> file, string category, string key, string value)
        {
            var section = file.Find(s => s.Name == category);
            if (section == null) file.Add(section = new Section { Name = category });
            int index = section.Items.FindIndex(i => i.Key == key);
            if (index >= 0) section.Items[index] = new(key, value); else section.Items.Add(new(key, value));
        }

        static void Write(List<Section> file)
        {
            var text = new StringBuilder();
            foreach (var section in file)
            {
                text.Append('[').Append(section.Name).Append("]\n");
                foreach (var item in section.Items) text.Append(item.Key).Append(" = ").Append(item.Value).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, text.ToString());
        }

        internal static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        internal static string Unquote(string raw)
        {
            if (raw.Length < 2 || raw[0] != '"' || raw[^1] != '"') return raw;
            var text = new StringBuilder();
            for (int i = 1; i < raw.Length - 1; i++)
            {
                // A backslash only keeps the next character, so a backslash followed by n reads
                // back as the letter n, not as the newline a TOML escape gives in MelonLoader.
                if (raw[i] == '\\' && i + 1 < raw.Length - 1) i++;
                text.Append(raw[i]);
            }
            return text.ToString();
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        internal MelonPreferences_Category(string identifier) => Identifier = identifier;
        public string Identifier { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (GetEntry<T>(identifier) is { } existing) return existing;
            var entry = new MelonPreferences_Entry<T>(this, identifier, default_value);
            Entries.Add(entry);
            MelonPreferences.Bind(entry);
            return entry;
        }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier) =>
            Entries.Find(e => e.Identifier == identifier) as MelonPreferences_Entry<T>;
    }

    public abstract class MelonPreferences_Entry
    {
        public MelonPreferences_Category Category { get; protected set; }
        public string Identifier { get; protected set; }
        internal abstract string Serialize();
        internal abstract bool TryParse(string raw);
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, T defaultValue)
        {
            Category = category; Identifier = identifier; Value = defaultValue;
        }

        public T Value { get; set; }

        internal override string Serialize() => Value switch
        {
            null => "\"\"",
            string s => MelonPreferences.Quote(s),
            bool b => b ? "true" : "false",
            Enum e => MelonPreferences.Quote(e.ToString()),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => MelonPreferences.Quote(Value.ToString())
        };

        internal override bool TryParse(string raw)
        {
            try
            {
                var text = MelonPreferences.Unquote(raw);
                object value = typeof(T) == typeof(string) ? text
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                Value = (T)value;
                return true;
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or OverflowException)
            {
                return false;
            }
        }
    }
}
