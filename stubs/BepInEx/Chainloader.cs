// Stand-in for BepInEx 6's chainloader: every [BepInPlugin] class in the DLLs under plugins/, ordered by dependency, each on its own GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public abstract class BaseChainloader<TPlugin>
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public Dictionary<string, PluginInfo> Plugins { get; } = new Dictionary<string, PluginInfo>();

        public void Execute()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPlugins;
            HarmonyLib.HarmonyXExtensions.SkipUnmarkedClasses();
            var found = new Dictionary<string, PluginInfo>();
            foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                foreach (var info in Discover(dll))
                    found.TryAdd(info.Metadata.GUID, info);
            Log.LogInfo($"{found.Count} plugins to load");
            var order = new List<PluginInfo>();
            var seen = new HashSet<PluginInfo>();
            foreach (var info in found.Values.OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal)) Visit(info, found, seen, order);
            foreach (var info in order) Load(info, found);
            Log.LogInfo("Chainloader startup complete");
        }

        protected abstract TPlugin LoadPlugin(PluginInfo pluginInfo);

        void Load(PluginInfo info, Dictionary<string, PluginInfo> found)
        {
            var missing = info.Dependencies.Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !Plugins.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToList();
            if (missing.Count > 0)
            {
                Log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                return;
            }
            var clashes = info.Incompatibilities.Where(i => found.ContainsKey(i.IncompatibilityGUID)).Select(i => i.IncompatibilityGUID).ToList();
            if (clashes.Count > 0)
            {
                Log.LogError($"Could not load [{info}] because it is incompatible with: {string.Join(", ", clashes)}");
                return;
            }
            Log.LogInfo($"Loading [{info}]");
            Plugins[info.Metadata.GUID] = info;
            try { info.Instance = LoadPlugin(info); }
            catch (Exception e)
            {
                Plugins.Remove(info.Metadata.GUID);
                Log.LogError($"Error loading [{info}]: {e}");
            }
        }

        static void Visit(PluginInfo info, Dictionary<string, PluginInfo> found, HashSet<PluginInfo> seen, List<PluginInfo> order)
        {
            if (!seen.Add(info)) return;
            foreach (var dependency in info.Dependencies)
                if (found.TryGetValue(dependency.DependencyGUID, out var needed)) Visit(needed, found, seen, order);
            order.Add(info);
        }

        static List<PluginInfo> Discover(string dll)
        {
            Type[] types;
            try { types = Assembly.LoadFrom(dll).GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            catch (Exception e)
            {
                Log.LogWarning($"Skipping {dll}: {e.Message}");
                return new List<PluginInfo>();
            }
            return types.Where(t => !t.IsAbstract && typeof(TPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false))
                .Select(t => new PluginInfo
                {
                    Metadata = t.GetCustomAttribute<BepInPlugin>(),
                    Dependencies = t.GetCustomAttributes<BepInDependency>().ToList(),
                    Incompatibilities = t.GetCustomAttributes<BepInIncompatibility>().ToList(),
                    Location = dll,
                    Type = t,
                }).ToList();
        }

        // Lets a plug-in find a DLL another plug-in folder ships (a map kit, a card API).
        static Assembly ResolveFromPlugins(object sender, ResolveEventArgs args)
        {
            if (Paths.PluginPath == null || !Directory.Exists(Paths.PluginPath)) return null;
            string file = new AssemblyName(args.Name).Name + ".dll";
            string path = Directory.EnumerateFiles(Paths.PluginPath, file, SearchOption.AllDirectories).FirstOrDefault();
            return path == null ? null : Assembly.LoadFrom(path);
        }
    }
}

namespace BepInEx.Unity.Mono.Bootstrap
{
    public class UnityChainloader : BepInEx.Bootstrap.BaseChainloader<BaseUnityPlugin>
    {
        public static UnityChainloader Instance { get; set; }

        protected override BaseUnityPlugin LoadPlugin(PluginInfo pluginInfo)
        {
            var holder = new GameObject(pluginInfo.Metadata.GUID);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            return (BaseUnityPlugin)holder.AddComponent(pluginInfo.Type);
        }
    }
}
