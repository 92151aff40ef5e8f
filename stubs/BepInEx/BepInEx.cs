// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Logging): plug-in attributes, the
// plug-in base class with its logger, config file and info, and a loader that adds each
// plug-in's class to one manager object after the plug-ins it depends on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is ignored and kept nowhere in this stub, unlike BepInEx, which
        /// parses it into the attribute's Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The minimum version is ignored here, unlike BepInEx, which keeps it on the attribute as
        /// the lowest dependency version it accepts.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        // Stand-in only: the host may point the config folder elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    // Stand-in for the loader: the plug-ins folder here is the plug-in's and the stand-ins'
    // assemblies.
    public static class Chainloader
    {
        private static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();
        private static GameObject manager;

        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            if (Plugins.TryGetValue(metadata.GUID, out var loaded) && loaded) return loaded;
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
            {
                var provider = new[] { type.Assembly, typeof(BaseUnityPlugin).Assembly }.SelectMany(a => a.GetTypes())
                    .FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>()?.GUID == dependency.DependencyGUID);
                LoadPlugin(provider);
            }
            if (!manager) manager = new GameObject("BepInEx_Manager");
            return Plugins[metadata.GUID] = (BaseUnityPlugin)manager.AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}
