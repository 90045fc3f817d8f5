// Stand-in for BepInEx: the log source, the plugin base class and attribute, and the chainloader that loads plugins.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
    }
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin() => Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }

    namespace Bootstrap
    {
        public static class Chainloader
        {
            /// <summary>Loads the plugin assembly and adds each [BepInPlugin] class to one kept manager object, as BepInEx does at start.</summary>
            public static BaseUnityPlugin[] LoadPlugins(string assemblyPath)
            {
                var manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager);
                return Assembly.LoadFrom(assemblyPath).GetTypes()
                    .Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin)))
                    .Select(t => (BaseUnityPlugin)manager.AddComponent(t)).ToArray();
            }
        }
    }
}
