// Stand-in for BepInEx 5's chainloader: finds the [BepInPlugin] classes in the plug-in dlls and puts each on a GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Loads the plug-ins once per process, as BepInEx does at game start.</summary>
        public static void Start()
        {
            if (ManagerObject != null) return;
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

            // Falls back to the dlls beside the running program when the plug-in folder holds
            // none, whereas BepInEx reads only the plug-in folder.
            string dir = Directory.Exists(Paths.PluginPath) && Directory.GetFiles(Paths.PluginPath, "*.dll").Length > 0
                ? Paths.PluginPath : AppContext.BaseDirectory;
            string gameName = typeof(BaseUnityPlugin).Assembly.GetName().Name;
            foreach (string path in Directory.GetFiles(dir, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    string name = AssemblyName.GetAssemblyName(path).Name;
                    Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                        ?? Assembly.LoadFrom(path);
                    // Only assemblies built against BepInEx (here: the Game assembly) can hold a plug-in.
                    if (!asm.GetReferencedAssemblies().Any(r => r.Name == gameName)) continue;
                    types = asm.GetTypes();
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (Type t in types)
                {
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    var info = new PluginInfo { Metadata = meta, Location = path };
                    // A repeated GUID overwrites the earlier entry, and its class is still added
                    // as a component, whereas BepInEx skips duplicate GUIDs.
                    PluginInfos[meta.GUID] = info;
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(t);
                }
            }
        }
    }
}
