// Stand-in for BepInEx's Chainloader: the host's part of starting plug-ins. It finds the plug-in
// classes in the assemblies it is given, starts each on a GameObject of its own (dependencies
// first) and lists them in PluginInfos.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource _log = new ManualLogSource("BepInEx");

        /// <summary>Every plug-in started so far, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Starts every plug-in class (a BaseUnityPlugin with [BepInPlugin]) in these assemblies
        /// that is not started yet. A plug-in whose hard dependency is missing, or older than the
        /// version it asks for, is not started.
        /// </summary>
        public static void Load(params Assembly[] assemblies)
        {
            Dictionary<string, Type> found = new Dictionary<string, Type>();
            foreach (Type t in assemblies.Distinct().SelectMany(a => a.GetTypes()))
            {
                if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                if (found.ContainsKey(meta.GUID)) { _log.LogWarning("Skipping [" + meta.Name + "]: its GUID " + meta.GUID + " is taken by another plug-in."); continue; }
                found[meta.GUID] = t;
            }

            // Each plug-in waits for the plug-ins it names, soft ones too when they are there.
            List<Type> order = new List<Type>();
            HashSet<string> placed = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Place(guid, found, placed, order, new HashSet<string>());

            foreach (Type t in order)
            {
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                List<string> missing = new List<string>();
                foreach (BepInDependency dep in t.GetCustomAttributes<BepInDependency>())
                {
                    if ((dep.Flags & BepInDependency.DependencyFlags.SoftDependency) != 0) continue;
                    if (!PluginInfos.TryGetValue(dep.DependencyGUID, out PluginInfo there) || there.Metadata.Version < dep.MinimumVersion)
                        missing.Add(dep.DependencyGUID + (dep.MinimumVersion > new Version(0, 0) ? " (v" + dep.MinimumVersion + " or newer)" : ""));
                }
                if (missing.Count > 0)
                {
                    _log.LogError("Could not load [" + meta.Name + " " + meta.Version + "]: it needs " + string.Join(", ", missing) + ".");
                    continue;
                }

                _log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                PluginInfo info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                try
                {
                    // AddComponent runs the plug-in's Awake, as the engine does.
                    GameObject host = new GameObject(meta.Name);
                    MethodInfo add = typeof(GameObject).GetMethod("AddComponent", Type.EmptyTypes).MakeGenericMethod(t);
                    info.Instance = (BaseUnityPlugin)add.Invoke(host, null);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    _log.LogError("Error loading [" + meta.Name + " " + meta.Version + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
        }

        /// <summary>Forgets every plug-in started, so a test can start them again.</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
        }

        // Depth first: the plug-ins a plug-in names go into the order ahead of it. A cycle is cut
        // where it closes; the dependency check then refuses whatever is left without its plug-in.
        private static void Place(string guid, Dictionary<string, Type> found, HashSet<string> placed, List<Type> order, HashSet<string> visiting)
        {
            if (placed.Contains(guid) || !found.TryGetValue(guid, out Type t) || !visiting.Add(guid)) return;
            foreach (BepInDependency dep in t.GetCustomAttributes<BepInDependency>())
                Place(dep.DependencyGUID, found, placed, order, visiting);
            placed.Add(guid);
            order.Add(t);
        }
    }
}
