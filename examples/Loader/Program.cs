/*
 * Does BepInEx's part and no more: registers the installed plug-ins in the chainloader's list
 * (ValheimRAFT, and NetworkPerformanceSystem with --nps), finds the class that carries
 * [BepInPlugin] in the plug-in's assembly, refuses it when a hard dependency is missing, and
 * otherwise creates it on a GameObject, which wakes it. --no-raft leaves ValheimRAFT out.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace Loader
{
    public static class Program
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static int Main(string[] args)
        {
            return Load(!args.Contains("--no-raft"), args.Contains("--nps")) != null ? 0 : 1;
        }

        public static BaseUnityPlugin Load(bool withRaft, bool withNps)
        {
            Chainloader.PluginInfos.Clear();
            if (withRaft)
            {
                Register("zolantris.ValheimRAFT", "ValheimRAFT", "5.1.3");
            }
            if (withNps)
            {
                Register("MidnightsFX.NetworkPerformanceSystem", "NetworkPerformanceSystem", "1.0.0");
            }

            var type = Assembly.Load("RaftNpsBridge").GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
            {
                if (dependency.Flags == BepInDependency.DependencyFlags.HardDependency && !Chainloader.PluginInfos.ContainsKey(dependency.DependencyGUID))
                {
                    Log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {dependency.DependencyGUID}");
                    return null;
                }
            }

            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            var plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
            return plugin;
        }

        private static void Register(string guid, string name, string version)
        {
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
        }
    }
}
