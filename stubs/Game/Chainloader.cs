// Stand-in for BepInEx's chainloader: loads every DLL in BepInEx/plugins and adds each
// [BepInPlugin] class to a new GameObject that lives across scenes.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using UnityEngine;

namespace GameStandIn
{
    public static class Chainloader
    {
        public static void LoadPlugins(string pluginPath)
        {
            foreach (string dll in Directory.GetFiles(pluginPath, "*.dll"))
            {
                // A context per game start gives each start the plug-in's statics afresh; the
                // engine and NAudio still come from the game's own context.
                Assembly assembly = new AssemblyLoadContext(dll).LoadFromAssemblyPath(Path.GetFullPath(dll));
                foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    World.Print($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                    GameObject host = new GameObject(info.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    host.AddComponent(type);
                }
            }
        }
    }
}
