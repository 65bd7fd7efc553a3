// Stand-in for BepInEx.Bootstrap's Chainloader: loads every plug-in assembly under BepInEx/plugins,
// registers PluginInfos by GUID, orders plug-ins after their dependencies, skips a plug-in whose hard
// dependency is missing, and creates each plug-in as a component of the manager GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Start()
        {
            List<PluginInfo> found = new List<PluginInfo>();
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly assembly = LoadAssembly(path);
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata != null)
                    {
                        found.Add(new PluginInfo
                        {
                            Metadata = metadata,
                            Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                            Location = path,
                            Type = type
                        });
                    }
                }
            }

            GameObject manager = new GameObject("BepInEx_Manager");
            HashSet<string> known = new HashSet<string>(found.Select(p => p.Metadata.GUID));
            List<PluginInfo> pending = found.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal).ToList();
            while (pending.Count > 0)
            {
                PluginInfo next = pending.FirstOrDefault(p => p.Dependencies.All(d => !known.Contains(d.DependencyGUID) || PluginInfos.ContainsKey(d.DependencyGUID)))
                                  ?? pending[0];
                pending.Remove(next);
                BepInDependency missing = next.Dependencies.FirstOrDefault(d =>
                    (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !known.Contains(d.DependencyGUID));
                if (missing != null)
                {
                    Console.WriteLine($"[Error  :   BepInEx] Could not load [{next.Metadata.Name} {next.Metadata.Version}] because it has a missing dependency: {missing.DependencyGUID}");
                    known.Remove(next.Metadata.GUID);
                    continue;
                }

                Console.WriteLine($"[Info   :   BepInEx] Loading [{next.Metadata.Name} {next.Metadata.Version}]");
                // A second plug-in with an already loaded GUID replaces the first in PluginInfos
                // here, and both get a component. BepInEx keeps only the newest version of a GUID
                // and skips the rest.
                PluginInfos[next.Metadata.GUID] = next;
                // An exception thrown while the component is added is not caught here and ends the
                // whole loop. BepInEx logs a plug-in that fails to load and goes on with the next.
                next.Instance = (BaseUnityPlugin)manager.AddComponent(next.Type);
            }

            Console.WriteLine("[Message:   BepInEx] Chainloader startup complete");
        }

        /// <summary>An assembly of the same name that is already loaded is used as it is.</summary>
        private static Assembly LoadAssembly(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                   ?? Assembly.LoadFrom(path);
        }
    }
}
