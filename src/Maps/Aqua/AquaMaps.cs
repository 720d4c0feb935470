/*
 * Places Aqua map definitions on level numbers after the vanilla levels, loads them through one
 * shared base scene, and switches the game's water height to match. LoadLevelScene stores the
 * chosen definition in Pending and loads scene 6 in place of a scene of its own. Apply sets the
 * water state for a definition, or restores it for null, through AquaWater, Constants.WATER_HEIGHT
 * and SceneBounds. OnSceneLoaded resets that state when a scene below the base one opens. The
 * first Apply saves the vanilla values that Apply(null) puts back.
 */
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiraVia.Maps.Aqua;

/// <summary>
/// Aqua haritalarinin secim + adlandirma + runtime uygulama tarafi.
/// Aqua bolumleri vanilla bolumlerin ardindan numaralanir ve hepsi sahne 6 uzerine yuklenir;
/// su yuksekligi Constants ve SceneBounds uzerinden haritaya gore ayarlanir.
/// </summary>
internal static class AquaMaps
{
    public const int BaseScene = 6;

    internal static AquaMapDef Pending;

    /// <summary>Acikken Aqua olmayan her bolum rastgele bir Aqua haritasiyla degistirilir.</summary>
    public static bool OnlyAquaMaps;

    /// <summary>Acikken yalnizca derin ('Deep') haritalar gelir.</summary>
    public static bool OnlyDepthsMaps;

    /// <summary>
    /// These are reflection handles onto private static fields, so writing through them changes the
    /// game's own level counter and scene water height.
    /// </summary>
    private static readonly AccessTools.FieldRef<byte> currentLevelRef =
        AccessTools.StaticFieldRefAccess<byte>(AccessTools.Field(typeof(GameSession), "currentLevel"));

    private static readonly AccessTools.FieldRef<Fix> sceneWaterRef =
        AccessTools.StaticFieldRefAccess<Fix>(AccessTools.Field(typeof(SceneBounds), "waterHeight"));

    /// <summary>
    /// Level numbers count from scene BaseScene. For example, 70 scenes in the build give
    /// VanillaCount 64, and Aqua levels then start at 64.
    /// </summary>
    public static int VanillaCount => SceneManager.sceneCountInBuildSettings - BaseScene;

    private static AquaMapDef[] Concat(AquaMapDef[] a, AquaMapDef[] b)
    {
        var r = new AquaMapDef[a.Length + b.Length];
        System.Array.Copy(a, r, a.Length);
        System.Array.Copy(b, 0, r, a.Length, b.Length);
        return r;
    }

    /// <summary>
    /// Shallow maps come first and deep maps after them, which RandomAquaLevel relies on.
    /// </summary>
    public static readonly AquaMapDef[] All = Concat(AquaMapData.Maps, DeepMapData.Maps);
    public static int Count => All.Length;
    public static int ShallowCount => AquaMapData.Maps.Length;
    public static int DeepCount => DeepMapData.Maps.Length;
    public static string[] Names
    {
        get { var n = new string[Count]; for (int i = 0; i < Count; i++) n[i] = All[i].Name; return n; }
    }

    public static bool IsAquaLevel(int level) => level >= VanillaCount && level < VanillaCount + Count;
    /// <summary>Aqua bolumleri vanilla bolumlerin hemen ardindan gelir.</summary>
    public static int LevelOf(int mapIndex) => VanillaCount + mapIndex;

    /// <summary>
    /// With OnlyDepthsMaps set, a vanilla level or a shallow Aqua level is replaced. With only
    /// OnlyAquaMaps set, any Aqua level is kept.
    /// </summary>
    internal static bool WantsReplace(int level)
        => (OnlyDepthsMaps && (!IsAquaLevel(level) || !All[level - VanillaCount].Deep))
        || (OnlyAquaMaps && !IsAquaLevel(level));

    /// <summary>
    /// With OnlyDepthsMaps set, the index is offset by ShallowCount so that it falls in the deep
    /// part of All.
    /// </summary>
    internal static int RandomAquaLevel()
        => LevelOf(OnlyDepthsMaps ? ShallowCount + Random.Range(0, DeepCount) : Random.Range(0, Count));

    internal static void ForceCurrentLevel(int level)
        => currentLevelRef() = (byte)level;

    public static AquaMapDef Current { get; private set; }

    /// <summary>Aqua bolumu ise haritayi bekletip sahne 6'yi, degilse istenen sahneyi yukler.</summary>
    public static void LoadLevelScene(int sceneIndex, LoadSceneMode mode)
    {
        // With VanillaCount 64, scene index 70 gives level 64, which is the first Aqua map, and
        // scene 6 is loaded in its place.
        int level = sceneIndex - BaseScene;
        if (IsAquaLevel(level))
        {
            Pending = All[level - VanillaCount];
            Plugin.Log.LogInfo($"Aqua haritasi aciliyor: {Pending.Name} (bolum {level})");
            SceneManager.LoadScene(BaseScene, mode);
        }
        else
        {
            // Pending is cleared so that a vanilla load does not inherit an earlier Aqua map.
            Pending = null;
            SceneManager.LoadScene(sceneIndex, mode);
        }
    }

    public static void LoadLevelScene(int sceneIndex) => LoadLevelScene(sceneIndex, LoadSceneMode.Single);

    internal static Fix SceneWater
    {
        get => sceneWaterRef();
        set => sceneWaterRef() = value;
    }

    private static bool savedVanilla;
    private static Fix vanillaConstWater;
    private static Fix vanillaSceneWater;

    private static void SaveVanilla()
    {
        // The values are captured only on the first Apply, before anything is changed, so they
        // remain the vanilla ones across later Aqua maps.
        if (savedVanilla) return;
        savedVanilla = true;
        vanillaConstWater = Constants.WATER_HEIGHT;
        vanillaSceneWater = SceneWater;
    }

    /// <summary>null = vanilla su yuksekligine donulur.</summary>
    internal static void Apply(AquaMapDef map)
    {
        SaveVanilla();
        Current = map;
        if (map == null)
        {
            AquaWater.Active = false;
            AquaWater.Surface = vanillaConstWater;
            Constants.WATER_HEIGHT = vanillaConstWater;
            SceneWater = vanillaSceneWater;
            AquaTide.Reset(null);
            AquaWater.Mirror();
            return;
        }
        AquaWater.Active = true;
        AquaWater.Abyss = (Fix)(-27L);

        // The tide state is reset for this map before its base surface is applied.
        AquaTide.Reset(map);
        SetSurface(AquaTide.BaseSurface);
    }

    /// <summary>Gel-git da çağırır.</summary>
    internal static void SetSurface(Fix y)
    {
        // The surface is written to all three places so that they stay in step.
        AquaWater.Surface = y;
        Constants.WATER_HEIGHT = y;
        SceneWater = y;
        AquaWater.Mirror();
    }

    /// <summary>Bolum disi bir sahne yuklenince Aqua durumu sifirlanir.</summary>
    internal static void OnSceneLoaded(Scene scene)
    {
        // Only scenes below BaseScene count as leaving the levels, and Apply(null) runs only while
        // Aqua state is still active.
        if (scene.buildIndex < AquaMaps.BaseScene && (AquaWater.Active || Current != null))
        {
            Pending = null;
            Apply(null);
        }
    }
}
