// Stand-in for the BepInEx mod loader: the plug-in base, its config file, logging and paths.
// The config file does its real work: it is written and read back.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is ignored here, whereas BepInEx parses it into the attribute's
        /// Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The loader's config folder; set by the host.
        /// </summary>
        public static string ConfigPath { get; set; }
    }

    public static class ThreadingHelper
    {
        /// <summary>
        /// Runs each call at once, on the calling thread.
        /// </summary>
        public static ISynchronizeInvoke SynchronizingObject { get; } = new ImmediateInvoker();

        private class ImmediateInvoker : ISynchronizeInvoke
        {
            /// <summary>
            /// The real helper hands calls to Unity's main thread, but this one runs each call
            /// immediately on the calling thread and never needs an invoke.
            /// </summary>
            public bool InvokeRequired => false;
            public IAsyncResult BeginInvoke(Delegate method, object[] args) => Task.FromResult(Invoke(method, args));
            public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;
            public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + sourceName + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        private T value;

        public ConfigEntry(T value)
        {
            this.value = value;
        }

        public event EventHandler SettingChanged;

        /// <summary>
        /// Raises SettingChanged when the value changes.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }
                // Setting a value does not save the file here, whereas BepInEx saves on each
                // change while SaveOnConfigSet is true.
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class ConfigFile
    {
        private class Setting
        {
            public string Section, Key, Description;
            public Func<string> Get;
            public Action<string> Set;
        }

        private readonly List<Setting> settings = new List<Setting>();
        // The values in the file when it was created, for the settings bound after.
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configFilePath)
        {
            ConfigFilePath = configFilePath;
            if (File.Exists(configFilePath))
            {
                fileValues = Read();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Takes the value already in the file, else the default, and writes the file with every
        /// bound setting.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue);
            Setting setting = new Setting
            {
                Section = section,
                Key = key,
                Description = description,
                Get = () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture),
                Set = text => entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture),
            };
            if (fileValues.TryGetValue((section, key), out string text))
            {
                setting.Set(text);
            }
            settings.Add(setting);
            Save();
            return entry;
        }

        /// <summary>
        /// Reads the file again and sets each bound entry found in it. Throws when the file or a
        /// value can't be read.
        /// </summary>
        public void Reload()
        {
            Dictionary<(string, string), string> values = Read();
            foreach (Setting setting in settings)
            {
                if (values.TryGetValue((setting.Section, setting.Key), out string text))
                {
                    setting.Set(text);
                }
            }
        }

        private Dictionary<(string, string), string> Read()
        {
            Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    throw new FormatException("Not a setting: " + line);
                }
                values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }

        private void Save()
        {
            List<string> lines = new List<string>();
            string section = null;
            foreach (Setting setting in settings)
            {
                if (setting.Section != section)
                {
                    section = setting.Section;
                    lines.Add("[" + section + "]");
                    lines.Add("");
                }
                // Only the description and the key line are written, while BepInEx also writes
                // each setting's type and default value.
                lines.Add("## " + setting.Description);
                lines.Add(setting.Key + " = " + setting.Get());
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
