/*
 * Stand-in for the BepInEx mod loader (a host program, not rebuilt): the plugin base class with an
 * in-memory Config, and the attributes a plugin carries. The example and the tests load plugins
 * themselves with GameObject.AddComponent, as the loader would.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; } = new ConfigFile();
    }

    /// <summary>
    /// The plugin's identity; this stand-in loader reads none of it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
        }
    }

    /// <summary>
    /// A plugin the plugin needs; the host loads the core plugin first by hand.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Settings kept in memory only; each Bind gives a new entry holding the default value.
    /// </summary>
    public class ConfigFile
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
