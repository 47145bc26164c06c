/*
 * Stand-in for BepInEx, the plug-in loader the host game starts: the plug-in attributes, the
 * base class with its logger and config file, a real .cfg reader and writer, the Chainloader that
 * finds and creates plug-ins in a folder, and UnityInput for key presses. Only what ShrinkingCart
 * and the other stand-ins call, plus Press to push a key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>Folders BepInEx uses; the config folder is config/ under the working directory.</summary>
    public static class Paths
    {
        /// <summary>
        /// BepInEx puts this folder under its own BepInEx folder in the game directory, not under
        /// the working directory, and code outside BepInEx cannot set it; here any code can change
        /// it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.GetFullPath("config");
    }

    /// <summary>A loaded plug-in.</summary>
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>Base of every plug-in: a MonoBehaviour with its own log source and config file.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>Keyboard input as BepInEx hands it to plug-ins.</summary>
    public sealed class UnityInput
    {
        private readonly Dictionary<KeyCode, int> pressedInFrame = new Dictionary<KeyCode, int>();

        public static UnityInput Current { get; } = new UnityInput();

        /// <summary>True only in the frame in which the key went down.</summary>
        public bool GetKeyDown(KeyCode key) => pressedInFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;

        /// <summary>Pushes the key down in the next frame.</summary>
        public void Press(KeyCode key) => pressedInFrame[key] = Time.frameCount + 1;
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log channel that writes to the console.</summary>
    public sealed class ManualLogSource
    {
        /// <summary>Every line written so far, as printed.</summary>
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,13}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file of sections and "Key = value" lines, read on creation and saved on each change.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly bool saveOnInit;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            this.saveOnInit = saveOnInit;
            if (!File.Exists(configPath))
                return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    fileValues[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(string.Empty));
            entries.Add(entry);
            if (fileValues.TryGetValue((section, key), out string text))
                entry.SetSerializedValue(text);
            // Here saveOnInit makes every Bind write the file. In BepInEx, Bind saves when
            // SaveOnConfigSet is on, and saveOnInit only writes a file that is missing when the
            // ConfigFile is created.
            if (saveOnInit)
                Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine($"## {entry.Description.Description}")
                        .AppendLine($"# Setting type: {entry.SettingType.Name}")
                        .AppendLine($"# Default value: {entry.Serialize(entry.DefaultValue)}");
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine($"# {entry.Description.AcceptableValues.ToDescriptionString()}");
                    text.AppendLine($"{entry.Key} = {entry.Serialize(entry.BoxedValue)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string Serialize(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>Takes the value written in the file; an unreadable value keeps the default.</summary>
        internal void SetSerializedValue(string text)
        {
            // An unreadable value is dropped without a log line here; BepInEx logs a warning when
            // it cannot read a value.
            try
            {
                BoxedValue = SettingType.IsEnum
                    ? Enum.Parse(SettingType, text, true)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
            }
        }
    }

    /// <summary>One option; setting Value keeps it in its acceptable range and saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            // This setter saves the file even when the new value equals the old one, and it raises
            // no SettingChanged event. BepInEx returns early on an equal value and announces real
            // changes.
            set
            {
                this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Keeps a value between MinValue and MaxValue.</summary>
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() => $"Acceptable value range: From {MinValue} to {MaxValue}";
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Finds the plug-ins in a folder and creates them, dependencies first.</summary>
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every plug-in class in the .dll files of the folder, each on its own object.</summary>
        public static void Start(string pluginDirectory)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var pending = Directory.GetFiles(pluginDirectory, "*.dll").SelectMany(PluginTypes)
                .OrderBy(t => t.GetCustomAttribute<BepInPlugin>().GUID, StringComparer.Ordinal).ToList();
            // Soft dependencies do not affect load order here, and dependency versions and
            // incompatibilities go unchecked. BepInEx's Chainloader weighs all of these when it
            // sorts and filters plug-ins.
            for (bool progress = true; progress;)
            {
                progress = false;
                foreach (Type type in pending.ToList())
                {
                    if (HardDependencies(type).All(PluginInfos.ContainsKey))
                    {
                        pending.Remove(type);
                        Load(type, manager);
                        progress = true;
                    }
                }
            }
            foreach (Type type in pending)
            {
                string missing = string.Join(", ", HardDependencies(type).Where(d => !PluginInfos.ContainsKey(d)));
                Log.LogError($"Could not load [{type.GetCustomAttribute<BepInPlugin>().Name}] because it needs: {missing}");
            }
        }

        private static IEnumerable<string> HardDependencies(Type type)
        {
            return type.GetCustomAttributes<BepInDependency>()
                .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency)).Select(d => d.DependencyGUID);
        }

        private static IEnumerable<Type> PluginTypes(string file)
        {
            Type[] types;
            try
            {
                string name = AssemblyName.GetAssemblyName(file).Name;
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? Assembly.LoadFrom(file);
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            catch (Exception e) when (e is BadImageFormatException || e is FileLoadException)
            {
                return Enumerable.Empty<Type>();
            }
            return types.Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin)));
        }

        private static void Load(Type type, GameObject manager)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            var info = new PluginInfo { Metadata = metadata };
            // A second plug-in with a GUID already loaded overwrites its entry here; BepInEx skips
            // such a duplicate with a warning.
            PluginInfos[metadata.GUID] = info;
            // BepInEx adds every plug-in component to the one manager object itself rather than to
            // a child object for each plug-in.
            var holder = new GameObject(metadata.Name);
            holder.transform.SetParent(manager.transform, false);
            info.Instance = (BaseUnityPlugin)holder.AddComponent(type);
        }
    }
}
