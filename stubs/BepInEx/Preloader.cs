// Stand-in for BepInEx 6's preloader patching: patcher attributes, and a runner handing each [TargetType] method its Mono.Cecil type from the Managed folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil;

namespace BepInEx.Preloader.Core.Patching
{
    /// <summary>
    /// Empty here, where BepInEx's BasePatcher gives each patcher its own Log source and Config
    /// file.
    /// </summary>
    public abstract class BasePatcher
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PatcherPluginInfoAttribute : Attribute
    {
        /// <summary>
        /// The GUID argument is dropped here, where BepInEx's attribute keeps it as a GUID
        /// property.
        /// </summary>
        public PatcherPluginInfoAttribute(string GUID, string Name, string Version)
        {
            this.Name = Name;
            this.Version = Version;
        }

        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class TargetTypeAttribute : Attribute
    {
        public TargetTypeAttribute(string targetAssembly, string targetType)
        {
            TargetAssembly = targetAssembly;
            TargetType = targetType;
        }

        public string TargetAssembly { get; }
        public string TargetType { get; }
    }

    // Stand-in only (BepInEx's preloader runs this from its own start-up): loads every BasePatcher in
    // the DLLs under patcherPath, runs its [TargetType] methods and writes back each DLL of
    // managedPath that a method changed (returned true for).
    public static class AssemblyPatcher
    {
        static readonly ManualLogSource Log = new ManualLogSource("Preloader");

        public static List<string> PatchAll(string patcherPath, string managedPath)
        {
            var patchers = new List<BasePatcher>();
            foreach (var dll in Directory.GetFiles(patcherPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                foreach (var type in Assembly.LoadFrom(dll).GetTypes().Where(t => !t.IsAbstract && typeof(BasePatcher).IsAssignableFrom(t)))
                {
                    var info = type.GetCustomAttribute<PatcherPluginInfoAttribute>();
                    Log.LogInfo($"Loaded patcher [{info?.Name ?? type.Name} {info?.Version}]");
                    patchers.Add((BasePatcher)Activator.CreateInstance(type));
                }
            using var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(managedPath);
            var assemblies = new Dictionary<string, AssemblyDefinition>(StringComparer.OrdinalIgnoreCase);
            var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var patcher in patchers)
                foreach (var method in patcher.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    foreach (var target in method.GetCustomAttributes<TargetTypeAttribute>())
                    {
                        string file = Path.Combine(managedPath, target.TargetAssembly);
                        if (!assemblies.TryGetValue(file, out var assembly))
                            assemblies[file] = assembly = File.Exists(file) ? AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(file)), new ReaderParameters { AssemblyResolver = resolver }) : null;
                        var type = assembly?.MainModule.GetType(target.TargetType);
                        string name = $"{patcher.GetType().Name}.{method.Name}";
                        if (type == null)
                        {
                            Log.LogWarning($"{name}: no {target.TargetType} in {target.TargetAssembly}, skipped");
                            continue;
                        }
                        try
                        {
                            bool modified = (bool)method.Invoke(patcher, new object[] { type });
                            Log.LogInfo($"{name} on {target.TargetType}: {(modified ? "modified" : "unchanged")}");
                            if (modified) changed.Add(file);
                        }
                        catch (TargetInvocationException e) { Log.LogError($"{name} on {target.TargetType} failed: {e.InnerException}"); }
                    }
            foreach (var file in changed)
            {
                // Overwrites the game's DLL on disk, where BepInEx's preloader loads patched
                // assemblies from memory and leaves the game's files as they were.
                assemblies[file].Write(file);
                Log.LogInfo($"Wrote {Path.GetFileName(file)}");
            }
            foreach (var assembly in assemblies.Values) assembly?.Dispose();
            return changed.ToList();
        }
    }
}
