// Stand-in for BepInEx, the mod loader: plug-in attributes, config file and log.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public readonly string GUID = guid, Name = name;
    }

    public class BepInDependency(string guid, BepInDependency.DependencyFlags flags) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected readonly ConfigFile Config;
        protected readonly ManualLogSource Logger;

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T> { public T Value; }

    public class ConfigFile(string path)
    {
        private readonly string[] lines = File.Exists(path) ? File.ReadAllLines(path) : [];

        // A "key = value" line in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Matches the key in any section, ignores the description and never writes the file,
            // unlike BepInEx, which keys entries by section and key and saves the file.
            var line = lines.Select(l => l.Split(new[] { '=' }, 2)).FirstOrDefault(kv => kv.Length == 2 && kv[0].Trim() == key);
            return new() { Value = line == null ? defaultValue : (T)Convert.ChangeType(line[1].Trim(), typeof(T)) };
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger { }

    public class ManualLogSource(string source)
    {
        public void LogInfo(object text) => Console.WriteLine($"[Info   : {source}] {text}");
        public void LogWarning(object text) => Console.WriteLine($"[Warning: {source}] {text}");
        public void LogError(object text) => Console.WriteLine($"[Error  : {source}] {text}");
    }
}
