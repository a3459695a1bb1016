// Stand-in for BepInEx (the plug-in loader): the base class of a plug-in and the attributes that
// describe it. Only what the plug-in and the other mods' stand-ins use.
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>A plug-in: a MonoBehaviour that the Chainloader puts on its own GameObject.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The plug-in's settings: an in-memory store (nothing is written to disk).</summary>
        public ConfigFile Config { get; }

        /// <summary>The plug-in's log, named after the plug-in's name.</summary>
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // Made here rather than in Awake, so a subclass's Awake can bind settings and log at once.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile();
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version that does not parse counts as 0.0, so the plug-in still loads.
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : new System.Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        /// <summary>The oldest version that satisfies a hard dependency (0.0 = any).</summary>
        public Version MinimumVersion { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new System.Version(0, 0);
        }

        public BepInDependency(string guid, string minimumVersion) : this(guid)
        {
            MinimumVersion = Version.TryParse(minimumVersion, out Version v) ? v : new System.Version(0, 0);
        }
    }

    /// <summary>What the Chainloader knows of a loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}
