/*
 * Entry point loaded by BepInEx. On Awake it reads three test switches from the Aqua config
 * section into static flags, applies every Harmony patch class in this assembly, hooks scene
 * loading and registers abilities. After that, each loaded scene re-runs ability registration and
 * then hands the scene to AquaMaps. The soft dependencies only affect load order when those
 * plugins are present; the plugin still loads without them.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MiraVia.Core;
using MiraVia.Maps.Aqua;
using UnityEngine.SceneManagement;

namespace MiraVia
{
    // Aqua Maps: harita ve haritaya ozel ayarlar.
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.mitarel.freezerayplus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.mitarel.seppuku", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.mitarel.cancerousbeam", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.mitarel.darkmagic", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.mitarel.magicpen", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.mitarel.aquamaps";
        public const string Name = "Aqua Maps";
        public const string Version = "1.0.0";

        /// <summary>
        /// Set in Awake and static, so other classes can log through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Folder holding this plugin's assembly file.
        /// </summary>
        internal static string PluginDir;

        private static bool loggedSounds;

        private void Awake()
        {
            Log = Logger;
            PluginDir = System.IO.Path.GetDirectoryName(Info.Location);

            // Deneme ayarlari, Aqua bolumu altinda.
            AquaMaps.OnlyAquaMaps   = Config.Bind("Aqua", "OnlyAquaMaps", false,
                "Deneme: true olursa rastgele bolum hep Aqua haritasi olur (yerel oyunda ilk bolum de). Online'da host'un ayari gecerli.").Value;
            // Each Bind creates the setting with its default if it is absent. Value is read once
            // here, so later edits to the config file during play don't reach these static flags.
            AquaMaps.OnlyDepthsMaps = Config.Bind("Aqua", "OnlyDepthsMaps", false,
                "Deneme: true olursa rastgele bolum hep Derinler haritasi olur (okyanus derinlikleri; yerel oyunda ilk bolum de). Online'da host'un ayari gecerli.").Value;
            CityGate.AlwaysOpen      = Config.Bind("Aqua", "AlwaysOpenCityGate", false,
                "Deneme: true olursa Kayip Sehir'in muhurlu kapisi her oynayista acilir (normalde 5 oynayista bir). Sadece yerel oyunda calisir.").Value;

            PatchAll(new Harmony(Guid));

            SceneManager.sceneLoaded += OnSceneLoaded;

            // Registered now and again on every scene load.
            AbilityRegistry.EnsureRegistered();

            Log.LogInfo($"{Name} {Version} yuklendi.");
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Registration comes before AquaMaps handles the new scene.
            AbilityRegistry.EnsureRegistered();
            AquaMaps.OnSceneLoaded(scene);
        }

        private static void PatchAll(Harmony harmony)
        {
            // Each class carrying a HarmonyPatch attribute is patched on its own, so one that
            // fails is logged with its full name and the rest still apply.
            foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any()))
            {
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError($"Patch uygulanamadi: {type.FullName}\n{e}"); }
            }
        }
    }
}
