// The host's part: creates the plug-in as the mod loader does, then plays a local match through the game
// stand-in, frame by frame. What the log prints is printed.
using System;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int levels = args.Length > 0 ? int.Parse(args[0]) : 4;
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<MiraVia.Plugin>();

            GameHost.StartLocalMatch(4);
            for (int level = 1; level <= levels; level++)
            {
                if (level > 1) GameHost.NextLevel();
                Console.WriteLine($"-- level {level}: scene {SceneManager.GetActiveScene().buildIndex}, current level {GameSession.CurrentLevel()}");
                // Ten seconds of play: the players run to and fro and jump now and then.
                for (int frame = 0; frame < 600; frame++)
                {
                    foreach (var p in PlayerHandler.Get().PlayerList())
                    {
                        p.MoveInput = new Vec2((frame / 120 + p.Id) % 2 == 0 ? Fix.One : -Fix.One, Fix.Zero);
                        p.JumpPressed = frame % 90 == p.Id * 10;
                    }
                    EngineLoop.Frame();
                }
                int alive = 0;
                foreach (var p in PlayerHandler.Get().PlayerList()) if (p.IsAlive) alive++;
                Console.WriteLine($"-- level {level} played: {alive} of {PlayerHandler.Get().PlayerList().Count} players alive, {EngineLoop.Errors.Count} errors");
            }
        }
    }
}
