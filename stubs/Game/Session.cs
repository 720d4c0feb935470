// Stand-in for the game: session, level bag, level scenes, simulation loop and a host entry point; not the real game, a plain replacement that lets the mod run.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameLobby
{
    public static bool isOnlineGame;
    public static bool isPlayingAReplay;
}

public static class GameSession
{
    public const int FirstLevelScene = 6;
    private static byte currentLevel;
    private static bool[] playedLevelsBag;

    public static void Init()
    {
        currentLevel = 0;
        playedLevelsBag = new bool[SceneManager.sceneCountInBuildSettings - FirstLevelScene];
    }

    public static byte CurrentLevel() => currentLevel;

    public static void SetCurrentLevel(byte nextLevel) => currentLevel = nextLevel;

    // Picks a level not yet played; when all are played the bag refills.
    public static int RandomBagLevel()
    {
        int left = 0;
        foreach (bool played in playedLevelsBag) if (!played) left++;
        if (left == 0)
        {
            for (int i = 0; i < playedLevelsBag.Length; i++) playedLevelsBag[i] = false;
            left = playedLevelsBag.Length;
        }
        int pick = Updater.RandomInt(left);
        for (int i = 0; i < playedLevelsBag.Length; i++)
        {
            if (playedLevelsBag[i]) continue;
            if (pick-- == 0)
            {
                playedLevelsBag[i] = true;
                return i;
            }
        }
        return 0;
    }
}

public class CharacterSelectHandler_online : MonoBehaviour
{
    public static void ForceStartGame()
    {
        GameSession.Init();
        int level = GameSession.RandomBagLevel();
        GameSession.SetCurrentLevel((byte)level);
        SceneManager.LoadScene(GameSession.FirstLevelScene + level);
    }
}

public class GameSessionHandler : MonoUpdatable
{
    public static bool SuddenDeathInProgress;
    public static readonly Fix ArrivalTime = (Fix)1L;
    public GameObject Level;
    public Vec2[] teamSpawns;
    private StickyRoundedRectangle[] grounds;
    private Vec2[] startPositions;
    private Vec2[] targetPositions;
    private Fix[] randomDelay;
    Fix sinceInit;
    bool arrived;

    protected override void Awake()
    {
        base.Awake();
        SuddenDeathInProgress = false;
        grounds = Level.GetComponentsInChildren<StickyRoundedRectangle>();
        int n = grounds.Length;
        startPositions = new Vec2[n];
        targetPositions = new Vec2[n];
        randomDelay = new Fix[n];
        for (int i = 0; i < n; i++)
        {
            targetPositions[i] = startPositions[i] = grounds[i].GetComponent<FixTransform>().position;
            AnimateVelocity av = grounds[i].GetComponent<AnimateVelocity>();
            if (av != null) av.enabled = false;
        }
    }

    public override void Init()
    {
        sinceInit = Fix.Zero;
        arrived = false;
        Arriving = true;
        for (int i = 0; i < randomDelay.Length; i++) randomDelay[i] = Updater.RandomFix(Fix.Zero, (Fix)0.3);
        List<Player> players = PlayerHandler.Get().PlayerList();
        for (int i = 0; i < players.Count; i++)
            SlimeController.Spawn(players[i], teamSpawns[i % teamSpawns.Length]);
    }

    // Platforms rise from their start to their target after their delay; players are held until all arrive.
    public static bool Arriving { get; private set; }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (arrived) return;
        sinceInit = sinceInit + simDeltaTime;
        bool done = true;
        for (int i = 0; i < grounds.Length; i++)
        {
            if (grounds[i] == null || grounds[i].IsDestroyed) continue;
            Fix t = Fix.Clamp((sinceInit - randomDelay[i]) / ArrivalTime, Fix.Zero, Fix.One);
            if (t < Fix.One) done = false;
            grounds[i].GetComponent<FixTransform>().position = startPositions[i] + (targetPositions[i] - startPositions[i]) * t;
            BoplBody b = grounds[i].GetComponent<BoplBody>();
            if (b != null) b.velocity = Vec2.zero;
        }
        Arriving = !done;
        if (!done) return;
        arrived = true;
        foreach (StickyRoundedRectangle g in grounds)
        {
            AnimateVelocity av = g != null ? g.GetComponent<AnimateVelocity>() : null;
            if (av == null) continue;
            av.enabled = true;
            av.Init();
        }
    }

    public void LoadNextLevelScene()
    {
        Updater.PreLevelLoad();
        int level = GameSession.RandomBagLevel();
        GameSession.SetCurrentLevel((byte)level);
        SceneManager.LoadScene(GameSession.FirstLevelScene + level, LoadSceneMode.Single);
    }
}

public class Updater : MonoBehaviour
{
    public static int SimulationTicks;
    public static Fix SimTimeSinceLevelLoaded;
    static ulong seed = 12345;
    float pending;

    void Update()
    {
        pending += Time.deltaTime;
        float step = (float)GameTime.FixedTimeStep;
        while (pending >= step)
        {
            pending -= step;
            TickSimulation(GameTime.FixedTimeStep);
            // A jump press lasts the whole tick, patches on it included.
            foreach (Player p in PlayerHandler.Get().PlayerList()) p.JumpPressed = false;
        }
    }

    public static void TickSimulation(Fix deltaTime)
    {
        SimulationTicks++;
        SimTimeSinceLevelLoaded = SimTimeSinceLevelLoaded + deltaTime;
        var all = new List<MonoUpdatable>(Object.FindObjectsOfType<MonoUpdatable>());
        all.Sort((a, b) => a.HierarchyNumber.CompareTo(b.HierarchyNumber));
        foreach (MonoUpdatable u in all)
        {
            if (u == null || u.IsDestroyed || !u.isActiveAndEnabled) continue;
            if (GameSessionHandler.Arriving && u is SlimeController) continue;
            u.UpdateSim(deltaTime);
        }
        DetPhysics.Get().Simulate(deltaTime);
    }

    public static void PreLevelLoad()
    {
        SimTimeSinceLevelLoaded = Fix.Zero;
    }

    internal static int RandomInt(int max)
    {
        seed = seed * 6364136223846793005UL + 1442695040888963407UL;
        return max <= 0 ? 0 : (int)((seed >> 33) % (ulong)max);
    }

    public static Fix RandomFix(Fix min, Fix max) => min + (max - min) * ((Fix)RandomInt(1 << 16) / (Fix)(1 << 16));

    public static void DestroyFix(GameObject go)
    {
        if (go == null) return;
        foreach (MonoUpdatable u in go.GetComponentsInChildren<MonoUpdatable>(true)) u.IsDestroyed = true;
        Object.Destroy(go);
    }
}

// Builds each level scene: platforms under Level, the water objects under BG, a camera and the session handler.
public static class LevelScenes
{
    public const int VanillaLevels = 14;

    public static void Build(int buildIndex)
    {
        if (buildIndex < GameSession.FirstLevelScene) return;
        var level = new GameObject("Level");
        int n = 2 + buildIndex % 3;
        var spawns = new Vec2[4];
        for (int i = 0; i < n; i++)
        {
            Fix x = (Fix)(-18L + 36L * i / (n - 1)), y = (Fix)(-4L + (buildIndex * 7 + i * 5) % 9);
            Platform(i == 0 ? "smallCapsule" : "Platform" + i, level.transform, new Vec2(x, y), new Vec2((Fix)(3L + i % 2 * 2), Fix.One));
        }
        for (int t = 0; t < spawns.Length; t++)
            spawns[t] = new Vec2((Fix)(-18L + 36L * (t % n) / (n - 1)) + (Fix)(t / n), (Fix)10L);

        var bg = new GameObject("BG");
        Child(bg, "LevelWater/ReflectiveWater").AddComponent<SpriteRenderer>().sortingLayerName = "Water";
        Child(bg, "ReflectiveCamera").AddComponent<Camera>();
        Child(bg, "LevelWater/Water2D PlayerMask").AddComponent<SpriteMask>();
        Child(bg, "LevelWater/WaterTextureMask").AddComponent<SpriteRenderer>();
        Child(bg, "Background/Water/WaterGradient").AddComponent<SpriteRenderer>().sortingLayerName = "background";
        Child(bg, "WaveEffects").AddComponent<ParticleSystem>();
        GameObject box = Child(bg, "LevelWater/WaterHitBox");
        box.layer = LayerMask.NameToLayer("Water");
        box.AddComponent<FixTransform>().position = new Vec2(Fix.Zero, (Fix)(-21L));
        box.AddComponent<DPhysicsBox>().SetExtents(new Vec2((Fix)200L, (Fix)10L));
        GameObject splash = Child(box, "WaterSplash");
        splash.SetActive(false);
        box.AddComponent<KillZone>().waterSplash = splash;

        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.AddComponent<AudioListener>();
        cam.AddComponent<ShakableCamera>();

        var handler = new GameObject("GameSessionHandler");
        handler.SetActive(false);
        var gsh = handler.AddComponent<GameSessionHandler>();
        gsh.Level = level;
        gsh.teamSpawns = spawns;
        handler.SetActive(true);
        gsh.Init();
    }

    public static StickyRoundedRectangle Platform(string name, Transform parent, Vec2 pos, Vec2 extents, bool anchored = true)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("wall") };
        go.transform.SetParent(parent, false);
        go.SetActive(false);
        go.AddComponent<FixTransform>().position = pos;
        go.AddComponent<SpriteRenderer>();
        go.AddComponent<BoplBody>();
        var rr = go.AddComponent<DPhysicsRoundedRect>();
        rr.SetExtents(extents);
        rr.radius = (Fix)0.5;
        var srr = go.AddComponent<StickyRoundedRectangle>();
        if (anchored) go.AddComponent<AnimateVelocity>();
        var trail = new GameObject("SlimeTrailCamera");
        trail.transform.SetParent(go.transform, false);
        trail.AddComponent<Camera>();
        trail.AddComponent<PlatformSlimeTrailCamera>();
        go.SetActive(true);
        return srr;
    }

    static GameObject Child(GameObject root, string path)
    {
        Transform t = root.transform;
        foreach (string part in path.Split('/'))
        {
            Transform next = t.Find(part);
            if (next == null)
            {
                next = new GameObject(part).transform;
                next.SetParent(t, false);
            }
            t = next;
        }
        return t.gameObject;
    }
}

// The host's part of a match: a test or the example starts it, then drives frames with EngineLoop.Frame.
public static class GameHost
{
    public static void StartLocalMatch(int players, bool online = false)
    {
        // In Unity, SceneManager.sceneCountInBuildSettings is read-only and comes from the build's
        // scene list, and SceneManager has no SceneBuilder; here the count is assigned (6 + 14 =
        // 20 scenes) and LevelScenes.Build is hooked in so that each level scene is made in code
        // when LoadScene is called.
        SceneManager.sceneCountInBuildSettings = GameSession.FirstLevelScene + LevelScenes.VanillaLevels;
        SceneManager.SceneBuilder = LevelScenes.Build;
        if (Object.FindObjectOfType<Updater>() == null)
        {
            var host = new GameObject("Updater");
            Object.DontDestroyOnLoad(host);
            host.AddComponent<Updater>();
            host.AddComponent<AudioManager>();
            LoadPrefabs(host);
        }
        GameLobby.isOnlineGame = online;
        List<Player> list = PlayerHandler.Get().PlayerList();
        list.Clear();
        for (int i = 1; i <= players; i++) list.Add(new Player { Id = i, Team = i });
        if (online)
        {
            CharacterSelectHandler_online.ForceStartGame();
            return;
        }
        GameSession.Init();
        SceneManager.LoadScene(GameSession.FirstLevelScene + GameSession.CurrentLevel());
    }

    internal static DynamicAbilityPickup AbilityPickup;

    // The game's assets: the ability icons with their ability prefabs (the grenade ability's grenade and its
    // explosion, the grow/shrink ray's scale changer), and the pickup a slime drops;
    // prefabs sit under an inactive holder so they take no part in the match.
    static void LoadPrefabs(GameObject host)
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            return prefab;
        }
        NamedSpriteList icons = host.AddComponent<SteamManager>().abilityIcons;
        Sprite blank = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        foreach (System.Type t in new[] { typeof(Dash), typeof(MeteorSmash), typeof(QuantumTunnel), typeof(Beam), typeof(ShootScaleChange),
            typeof(ShootDuplicator), typeof(ShootQuantum), typeof(MagnetGun), typeof(ThrowItem2), typeof(MachoThrow2) })
        {
            GameObject ab = Prefab(t.Name);
            ab.AddComponent(t);
            icons.sprites.Add(new NamedSprite { name = t.Name, sprite = blank, associatedGameObject = ab });
        }
        GameObject grenade = Prefab("Grenade");
        grenade.AddComponent<GrenadeExplode>().explosion = Explosion.Create(Vec2.zero, 0, holder.transform);
        holder.GetComponentInChildren<ThrowItem2>(true).ItemPrefab = grenade;
        holder.GetComponentInChildren<ShootScaleChange>(true).ScaleChangerPrefab = Prefab("ScaleChanger").AddComponent<ScaleChanger>();
        GameObject go = Prefab("AbilityPickup");
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<FixTransform>();
        go.AddComponent<BoplBody>();
        go.AddComponent<DPhysicsCircle>();
        go.AddComponent<SpriteRenderer>();
        AbilityPickup = go.AddComponent<DynamicAbilityPickup>();
        AbilityPickup.abilityIcons = icons;
    }

    public static GameSessionHandler Session() => Object.FindObjectOfType<GameSessionHandler>();

    public static void NextLevel() => Session().LoadNextLevelScene();
}
