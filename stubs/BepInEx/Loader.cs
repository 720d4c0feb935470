// Stand-in for the mod loader (BepInEx): not the real loader; a plain replacement that lets the mod run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public static class Paths
    {
        // The loader's config folder; the host may point it elsewhere before it creates a plug-in.
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public string Location;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin leaves meta null, so this stub fails with a
            // NullReferenceException on the next lines, while BepInEx checks for the attribute and
            // throws an InvalidOperationException.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            // Writes straight to the console, while BepInEx raises a log event that its registered
            // log listeners receive.
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain property in this stub: setting Value neither saves the file nor raises a change
        /// event, unlike BepInEx, whose entries do both by default.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                    {
                        int eq = line.IndexOf('=');
                        values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            else if (saveOnInit)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "");
            }
        }

        // Writes a missing key with its default and description, and returns the value found in the file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!values.TryGetValue(section + "." + key, out var text))
            {
                text = defaultValue is bool b ? (b ? "true" : "false") : Convert.ToString(defaultValue, System.Globalization.CultureInfo.InvariantCulture);
                var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
                int at = lines.IndexOf("[" + section + "]");
                if (at < 0) { lines.Add(""); lines.Add("[" + section + "]"); at = lines.Count - 1; }
                while (at + 1 < lines.Count && !lines[at + 1].StartsWith("[")) at++;
                lines.InsertRange(at + 1, new[] { "", "## " + description, "# Setting type: " + typeof(T).Name, "# Default value: " + text, key + " = " + text });
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines);
                values[section + "." + key] = text;
            }
            // Each call returns a new entry that is not linked to the file, and Convert.ChangeType
            // cannot turn text into an enum; BepInEx returns the same entry when a key is bound
            // twice and supports enum settings.
            return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture) };
        }
    }
}
