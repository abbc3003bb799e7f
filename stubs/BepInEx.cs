// Stand-in for BepInEx, the plug-in loader that hosts the bridge in the game: only the members the
// bridge calls. A plug-in's options start from BepInEx/config/<plug-in GUID>.cfg under the working
// folder, else from their defaults; its log goes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// In this stub the third argument is ignored, whereas BepInEx stores the version in its
    /// plug-in metadata.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are ignored here, so no dependency is checked or loaded first, unlike
        /// BepInEx, which refuses to load a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags)
        {
        }

        public enum DependencyFlags
        {
            HardDependency = 1
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // Per section and key: the text read from the file until the option is bound, then its entry.
        private readonly Dictionary<(string, string), object> options = new Dictionary<(string, string), object>();

        public ConfigFile(string path)
        {
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    section = text.Substring(1, text.Length - 2);
                }
                else if (equals > 0 && !text.StartsWith("#"))
                {
                    options[(section, text.Substring(0, equals).Trim())] = text.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// This stub never writes the file, while BepInEx by default saves the config file when a
        /// new entry is bound or a value is set.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            options.TryGetValue((section, key), out object option);
            if (option is ConfigEntry<T> bound)
            {
                return bound;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>();
            entry.Value = option is string text
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            options[(section, key)] = entry;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string name;

        public ManualLogSource(string name)
        {
            this.name = name;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + name + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + name + "] " + data);
        }
    }
}
