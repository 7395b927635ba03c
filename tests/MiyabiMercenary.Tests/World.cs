/*
 * Both test classes build on this base. The first instance writes a config file, starts the
 * plug-in through Program.Start, and stores the config text, the DebugLog value and the info lines
 * logged by then in static fields. Every instance then resets each config entry to its default and
 * clears the shared Log, so a test reads only lines from its own runs. The helpers find objects by
 * name under Program.Model or in the scene, and build altered copies of the assets folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using MiyabiMercenary;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-in engine is one static world, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiyabiMercenary.Tests
{
    // The plug-in starts once, as the example host starts it, with one setting edited in its
    // config file beforehand; each test then works in a fresh scene with the default settings.
    public abstract class World
    {
        /// <summary>
        /// Listener fills this list from every BepInEx log source. All tests share it, and each
        /// constructor clears it.
        /// </summary>
        internal static readonly List<LogEventArgs> Log = new List<LogEventArgs>();
        internal static string ConfigAtStart;
        internal static bool DebugLogAtStart;
        internal static string[] StartLog;

        sealed class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) => Log.Add(e);
        }

        internal static string ConfigPath => Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");

        protected World()
        {
            // StartLog is set last, so it serves as the started flag. xUnit builds an instance for
            // each test, but this block runs only in the first.
            if (StartLog == null)
            {
                Paths.ConfigPath = Directory.CreateTempSubdirectory("miyabi-config").FullName;
                // An edited DebugLog and an extra section are written before the start so that
                // JobTests can check the plug-in keeps both.
                File.WriteAllText(ConfigPath, "[Debug]\nDebugLog = true\n\n[Extra]\nNote = kept\n");
                BepInEx.Logging.Logger.Listeners.Add(new Listener());
                Program.Start();
                ConfigAtStart = File.ReadAllText(ConfigPath);
                DebugLogAtStart = Plugin.DebugLog.Value;
                StartLog = Lines(LogLevel.Info).ToArray();
            }
            Plugin plugin = Object.FindObjectsOfType<Plugin>()[0];
            // The keys are copied with ToArray first. Setting BoxedValue to DefaultValue then
            // returns each entry to its default.
            foreach (BepInEx.Configuration.ConfigDefinition key in plugin.Config.Keys.ToArray())
                plugin.Config[key].BoxedValue = plugin.Config[key].DefaultValue;
            Log.Clear();
        }

        protected static void Run(params string[] lines)
        {
            foreach (string line in lines) Program.Run(line);
        }

        protected static IEnumerable<string> Lines(LogLevel level) => Log.Where(e => e.Level == level).Select(e => e.Data.ToString());

        /// <summary>
        /// First throws when no transform has the name. Passing true includes inactive objects, so
        /// a deactivated bone is still found.
        /// </summary>
        protected static Transform Bone(string name) => Program.Model.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        protected static SkinnedMeshRenderer Vanilla => Bone("MercMesh").GetComponent<SkinnedMeshRenderer>();

        protected static ParticleSystem Emitter(string name) => Bone(name).GetComponent<ParticleSystem>();

        /// <summary>
        /// Returns the names of every live EffectComponent, so clones appear with their (Clone)
        /// suffix.
        /// </summary>
        protected static string[] Effects() => Object.FindObjectsOfType<EffectComponent>().Select(e => e.name).ToArray();

        // A fresh folder holding the plug-in's assets, less the named files, with others written over.
        protected static string Assets(string[] without, params (string file, byte[] bytes)[] replaced)
        {
            // Each call makes a new temporary folder, so tests never share an altered copy.
            string dir = Directory.CreateTempSubdirectory("miyabi-assets").FullName;
            foreach (string file in Directory.GetFiles(Plugin.AssetsDir))
                if (!without.Contains(Path.GetFileName(file))) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            // Replaced files are written after the copying, so each replacement overwrites its
            // copy.
            foreach ((string file, byte[] bytes) in replaced) File.WriteAllBytes(Path.Combine(dir, file), bytes);
            return dir;
        }

        protected static float Length(params string[] chain)
        {
            float sum = 0;
            // Adds the straight distances between neighbouring bones, so three bones give two
            // segments.
            for (int i = 1; i < chain.Length; i++) sum += (Bone(chain[i]).position - Bone(chain[i - 1]).position).magnitude;
            return sum;
        }
    }
}
