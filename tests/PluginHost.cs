using System;
using System.IO;
using BepInEx;
using MiraVia;
using MiraVia.Maps.Aqua;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiraVia.Tests
{
    // The game is one world, so every test shares one plug-in, started once as the loader starts it.
    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<PluginHost> { }

    public class PluginHost
    {
        public static readonly StringWriter Log = new StringWriter();
        public static readonly string ConfigFile;
        public static readonly bool OnlyAquaAtStart;

        static PluginHost()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "aquamaps-tests-" + Guid.NewGuid().ToString("N"));
            ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
            Directory.CreateDirectory(Paths.ConfigPath);
            // A user's edits: the gate always opens, and only Aqua maps are played.
            File.WriteAllText(ConfigFile, "[Aqua]\nAlwaysOpenCityGate = true\nOnlyAquaMaps = true\n");
            Console.SetOut(TextWriter.Synchronized(Log));
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Plugin>();
            // The match starts on the game's own first level.
            OnlyAquaAtStart = AquaMaps.OnlyAquaMaps;
            AquaMaps.OnlyAquaMaps = false;
            GameHost.StartLocalMatch(2);
        }

        // Loads an Aqua map the way the session's redirected level load does.
        public static void LoadMap(string id)
        {
            AquaMaps.OnlyAquaMaps = AquaMaps.OnlyDepthsMaps = false;
            AquaMaps.LoadLevelScene(AquaMaps.BaseScene + AquaMaps.LevelOf(Array.FindIndex(AquaMaps.All, m => m.Id == id)));
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Frame();
        }

        // Runs frames until done, at most the given count; tells whether it is done.
        public static bool Until(Func<bool> done, int frames)
        {
            for (int i = 0; i < frames && !done(); i++) EngineLoop.Frame();
            return done();
        }

        public static Player P(int id) => PlayerHandler.Get().GetPlayer(id);

        public static SlimeController Slime(int id = 1) =>
            Array.Find(UnityEngine.Object.FindObjectsOfType<SlimeController>(), s => s.playerNumber == id);
    }
}
