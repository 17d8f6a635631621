// Stand-in for the BepInEx loader, which runs only inside the game: the plug-in attribute, the base
// class that its chainloader fills in, and the log source.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Filled from the attribute and the plug-in's assembly, as the chainloader does.
        protected BaseUnityPlugin()
        {
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) =>
            Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName + "] " + data);
    }
}
