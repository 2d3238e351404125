// Stand-in for the game's managed code (the host program BaseCam is loaded into): mod loading
// and events, logging, preferences, the game manager with its world, entities, models and avatar
// controllers, the occlusion manager and the console. Plain parts only: enough for BaseCam's code
// to run the way it runs in the game. GameManager.StartWorld sets up a world as the game does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

/// <summary>
/// GameManager.StartWorld replaces any earlier world, builds the new one, loads mods and raises
/// GameStartDone; each Update then ticks the world, processes packages and raises GameUpdate, whose
/// handlers run in registration order, with a failing handler logged rather than thrown.
/// </summary>
public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public sealed class Mod
{
    public string Name { get; set; }
    public string Path { get; set; }
}

public static class ModManager
{
    /// <summary>
    /// Loads every folder under modsFolder that holds a ModInfo.xml: its assemblies are loaded and
    /// every IModApi in them gets InitMod, then console commands and net packages are registered.
    /// </summary>
    public static List<Mod> LoadMods(string modsFolder)
    {
        var mods = new List<Mod>();
        foreach (string folder in Directory.GetDirectories(modsFolder).OrderBy(f => f))
        {
            string info = Path.Combine(folder, "ModInfo.xml");
            if (!File.Exists(info)) continue;
            var xml = new XmlDocument();
            xml.Load(info);
            var mod = new Mod { Name = xml.SelectSingleNode("//Name/@value")?.Value ?? Path.GetFileName(folder), Path = folder };
            mods.Add(mod);
            Log.Out("[MODS] Loading mod " + mod.Name);
            foreach (string dll in Directory.GetFiles(folder, "*.dll"))
            {
                Assembly assembly = Assembly.LoadFrom(dll);
                foreach (Type type in assembly.GetTypes().Where(t => typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract))
                    ((IModApi)Activator.CreateInstance(type)).InitMod(mod);
            }
        }
        SingletonMonoBehaviour<SdtdConsole>.Instance.RegisterCommands();
        return mods;
    }
}

public delegate void ModEventHandler<T>(ref T data);

public sealed class ModEvent<T>
{
    private readonly List<ModEventHandler<T>> handlers = new List<ModEventHandler<T>>();
    public void RegisterHandler(ModEventHandler<T> handler) => handlers.Add(handler);
    public void Invoke(ref T data)
    {
        foreach (ModEventHandler<T> handler in handlers)
        {
            try { handler(ref data); }
            catch (Exception error) { Log.Error("[MODS] Event handler failed: " + error); }
        }
    }
}

public static class ModEvents
{
    public struct SGameStartDoneData { }
    public struct SGameUpdateData { }
    public static readonly ModEvent<SGameStartDoneData> GameStartDone = new ModEvent<SGameStartDoneData>();
    public static readonly ModEvent<SGameUpdateData> GameUpdate = new ModEvent<SGameUpdateData>();
}

public static class Log
{
    private static readonly object gate = new object();
    public static event Action<string> LogCallback;
    private static void Write(string kind, string message)
    {
        string line = DateTime.Now.ToString("HH:mm:ss") + " " + kind + " " + message;
        lock (gate) Console.WriteLine(line);
        LogCallback?.Invoke(line);
    }
    public static void Out(string message) => Write("INF", message);
    public static void Warning(string message) => Write("WRN", message);
    public static void Error(string message) => Write("ERR", message);
}

public enum EnumGamePrefs { TVTweakerTreeShaderRange, OptionsGfxViewDistance }

public static class GamePrefs
{
    private static readonly Dictionary<EnumGamePrefs, int> ints = new Dictionary<EnumGamePrefs, int>
    {
        { EnumGamePrefs.TVTweakerTreeShaderRange, 2 }, { EnumGamePrefs.OptionsGfxViewDistance, 5 }
    };
    public static int GetInt(EnumGamePrefs pref) => ints.TryGetValue(pref, out int value) ? value : 0;
    public static void Set(EnumGamePrefs pref, int value) => ints[pref] = value;
}

public static class GameUtils
{
    // A game day is 24000 ticks: 1000 ticks an hour.
    public static int WorldTimeToHours(ulong worldTime) => (int)(worldTime / 1000UL % 24UL);
    public static int WorldTimeToMinutes(ulong worldTime) => (int)(worldTime % 1000UL * 60UL / 1000UL);
}

/// <summary>The floating origin: engine positions are world positions less Origin.position.</summary>
public static class Origin
{
    public static Vector3 position;
}

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : SingletonMonoBehaviour<T>, new()
{
    private static T instance;
    public static T Instance => instance != null ? instance : instance = new GameObject(typeof(T).Name).AddComponent<T>();
}

public sealed class DictionaryList<TKey, TValue>
{
    public readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
    public readonly List<TValue> list = new List<TValue>();
    public void Add(TKey key, TValue value) { dict.Add(key, value); list.Add(value); }
    public void Remove(TKey key) { if (dict.TryGetValue(key, out TValue value)) { dict.Remove(key); list.Remove(value); } }
}

public class GameManager : MonoBehaviour
{
    public static bool IsDedicatedServer;
    public static GameManager Instance { get; private set; }
    public World World { get; private set; }

    private void Awake() { Instance = this; }
    private void OnDestroy() { if (Instance == this) Instance = null; }

    private void Update()
    {
        World?.Tick();
        SingletonMonoBehaviour<ConnectionManager>.Instance.ProcessPackages();
        var data = new ModEvents.SGameUpdateData();
        ModEvents.GameUpdate.Invoke(ref data);
    }

    public ChunkManager.ChunkObserver AddChunkObserver(Vector3 _initialPosition, bool _bBuildVisualMeshAround, int _viewDim, int _entityIdToSendChunksTo) =>
        World.m_ChunkManager.AddChunkObserver(_initialPosition, _viewDim, _entityIdToSendChunksTo);

    public void RemoveChunkObserver(ChunkManager.ChunkObserver _observer) => World.m_ChunkManager.RemoveChunkObserver(_observer);

    /// <summary>
    /// Starts the game with a new world and its local player, as the game does when a save is
    /// loaded, then raises game start.
    /// </summary>
    public static GameManager StartWorld(string modsFolder)
    {
        GameManager game = Instance ?? new GameObject("GameManager").AddComponent<GameManager>();
        game.World?.Unload();
        game.World = new World();
        game.World.Build();
        if (modsFolder != null) ModManager.LoadMods(modsFolder);
        var data = new ModEvents.SGameStartDoneData();
        ModEvents.GameStartDone.Invoke(ref data);
        return game;
    }
}

public class World
{
    // The world is 6144 m square around 0, 0, and 256 m high.
    public const int HalfSize = 3072;
    private readonly List<GameObject> owned = new List<GameObject>();
    private EntityPlayerLocal primaryPlayer;
    private int nextEntityId = 171;
    public ulong worldTime = 12000;
    public int DawnHour = 6, DuskHour = 22;
    public readonly DictionaryList<int, Entity> Entities = new DictionaryList<int, Entity>();
    public readonly ChunkManager m_ChunkManager = new ChunkManager();

    public EntityPlayerLocal GetPrimaryPlayer() => primaryPlayer;
    public static int toChunkXZ(int _v) => _v >> 4;
    public Chunk GetChunkSync(int _x, int _z) => m_ChunkManager.GetChunk(_x, _z);

    public bool IsPositionInBounds(Vector3 _pos) =>
        _pos.x >= -HalfSize && _pos.x < HalfSize && _pos.z >= -HalfSize && _pos.z < HalfSize && _pos.y >= 0f && _pos.y < 256f;

    internal void Tick()
    {
        worldTime += 1;
        if (primaryPlayer != null) primaryPlayer.chunkObserver.position = primaryPlayer.GetPosition();
        m_ChunkManager.Tick();
        // The game switches point lights off beyond this distance from the local player.
        if (primaryPlayer == null) return;
        foreach (Light light in UnityEngine.Object.FindObjectsOfType<Light>())
            if (light.type != LightType.Directional)
                light.enabled = Vector3.Distance(light.transform.position + Origin.position, primaryPlayer.GetPosition()) <= LightViewDistance;
    }

    public const float LightViewDistance = 40f;

    private T Spawn<T>(string name, Vector3 position) where T : Entity, new()
    {
        var go = new GameObject(name);
        owned.Add(go);
        go.transform.position = position - Origin.position;
        T entity = go.AddComponent<T>();
        entity.entityId = nextEntityId++;
        Entities.Add(entity.entityId, entity);
        return entity;
    }

    private GameObject Part(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        if (parent == null) owned.Add(go);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    /// <summary>
    /// Terrain, world sections for the occlusion manager, lamps, a few creatures and the local
    /// player with camera, body, avatar controller, UI and console.
    /// </summary>
    internal void Build()
    {
        var ground = Part("Terrain", null, new Vector3(0f, 31f, 0f));
        BoxCollider terrain = ground.AddComponent<BoxCollider>();
        terrain.size = new Vector3(2 * HalfSize, 2f, 2 * HalfSize);
        var occlusion = Part("OcclusionManager", null, Vector3.zero).AddComponent<OcclusionManager>();
        // Sections of 16 x 16 x 32 m on a 64 m grid around the start.
        for (int x = -4; x <= 4; x++)
            for (int z = -4; z <= 4; z++)
            {
                var section = Part("Section " + x + "," + z, null, new Vector3(x * 64f, 48f, z * 64f));
                section.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(16f, 32f, 16f)) };
                section.AddComponent<BoxCollider>().size = new Vector3(16f, 32f, 16f);
                occlusion.Add(section.AddComponent<MeshRenderer>(), new Vector3(16f, 32f, 16f));
            }
        for (int i = 0; i < 4; i++)
        {
            Light lamp = Part("Lamp " + i, null, new Vector3(-90f + i * 60f, 36f, 20f)).AddComponent<Light>();
            lamp.range = 12f;
        }
        Spawn<EntityZombie>("Zombie", new Vector3(12f, 33f, 30f)).Build(this, false);
        Spawn<EntityAnimal>("Stag", new Vector3(-25f, 33f, 18f)).Build(this, false);

        EntityPlayerLocal player = Spawn<EntityPlayerLocal>("Player", new Vector3(0f, 33f, 0f));
        player.Build(this, true);
        var head = Part("Main Camera", player.transform, new Vector3(0f, 1.6f, 0f));
        head.tag = "MainCamera";
        player.playerCamera = head.AddComponent<Camera>();
        player.playerCamera.farClipPlane = 1000f;
        head.AddComponent<Skybox>().material = new Material(Shader.Find("Standard"));
        PostProcessLayer effects = head.AddComponent<PostProcessLayer>();
        effects.Init(ScriptableObject.CreateInstance<PostProcessResources>());
        effects.volumeLayer = 1 << 28;
        player.PlayerUI = Part("LocalPlayerUI", null, Vector3.zero).AddComponent<LocalPlayerUI>();
        player.PlayerUI.xui = player.PlayerUI.gameObject.AddComponent<XUi>();
        player.PlayerUI.xui.AddWindow("windowQuestTracker", new Vector3(700f, 300f, 0f), new Vector2(300f, 320f));
        player.PlayerUI.xui.AddWindow("windowToolbelt", new Vector3(0f, -480f, 0f), new Vector2(900f, 90f));
        player.PlayerUI.gameObject.AddComponent<GUIWindowConsole>();
        player.chunkObserver = m_ChunkManager.AddChunkObserver(player.GetPosition(), GamePrefs.GetInt(EnumGamePrefs.OptionsGfxViewDistance), player.entityId);
        primaryPlayer = player;
    }

    internal void Unload()
    {
        primaryPlayer = null;
        foreach (GameObject go in owned) UnityEngine.Object.Destroy(go);
    }
}

public class Entity : MonoBehaviour
{
    public int entityId;
    public EModelBase emodel;
    public Vector3 GetPosition() => transform.position + Origin.position;
    public void SetPosition(Vector3 _pos) { transform.position = _pos - Origin.position; }

    internal void Build(World world, bool firstPerson)
    {
        // The third-person body: a model with a skinned mesh and an animator.
        var model = new GameObject("Graphics");
        model.transform.SetParent(transform, false);
        var body = new GameObject("Body");
        body.transform.SetParent(model.transform, false);
        body.transform.localPosition = new Vector3(0f, .9f, 0f);
        SkinnedMeshRenderer skin = body.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = new Mesh { subMeshCount = 2, bounds = new Bounds(Vector3.zero, new Vector3(.6f, 1.8f, .4f)) };
        var collider = gameObject.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, .9f, 0f);
        collider.size = new Vector3(.6f, 1.8f, .6f);
        gameObject.layer = 20;
        Animator animator = model.AddComponent<Animator>();
        animator.AddParameter("Forward", AnimatorControllerParameterType.Float);
        animator.AddParameter("WeaponHoldType", AnimatorControllerParameterType.Int);
        animator.AddParameter("IsMoving", AnimatorControllerParameterType.Bool);
        animator.AddParameter("MeleeAttack", AnimatorControllerParameterType.Trigger);
        animator.AddBehaviour(new AnimatorMeleeAttackState { enterTrigger = AvatarController.MeleeAttackHash });
        emodel = firstPerson ? gameObject.AddComponent<EModelSDCS>() : gameObject.AddComponent<EModelBase>();
        emodel.Init(this, model.transform, firstPerson);
    }
}

public class EntityAlive : Entity
{
    public bool IsAlive() => true;
}
public class EntityPlayer : EntityAlive { }
public class EntityZombie : EntityAlive { }
public class EntityAnimal : EntityAlive { }

public class EntityPlayerLocal : EntityPlayer
{
    public Camera playerCamera;
    public LocalPlayerUI PlayerUI;
    internal ChunkManager.ChunkObserver chunkObserver;
}

public class EModelBase : MonoBehaviour
{
    private Transform modelTransform;
    public Entity entity;
    public AvatarController avatarController;
    public bool IsFPV { get; set; }
    public Transform GetModelTransform() => modelTransform;

    internal void Init(Entity owner, Transform model, bool firstPerson)
    {
        entity = owner; modelTransform = model; IsFPV = firstPerson;
        avatarController = firstPerson ? gameObject.AddComponent<AvatarLocalPlayerController>() : gameObject.AddComponent<AvatarController>();
        avatarController.anim = model.GetComponent<Animator>();
        // In first person the body only casts shadows; the player sees the first-person arms.
        if (firstPerson) foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
    }
}

/// <summary>The player's model: its meshes are generated from the worn items.</summary>
public class EModelSDCS : EModelBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateMeshes()
    {
        foreach (SkinnedMeshRenderer skin in GetModelTransform().GetComponentsInChildren<SkinnedMeshRenderer>(true))
            skin.sharedMesh = new Mesh { subMeshCount = skin.sharedMesh?.subMeshCount ?? 1, bounds = skin.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.one) };
    }
}

public class AvatarController : MonoBehaviour
{
    public static readonly int MeleeAttackHash = Animator.StringToHash("MeleeAttack");
    public Animator anim;
    public void SetTrigger(int _pid) => _setTrigger(_pid, true);
    public void ResetTrigger(int _pid) => _resetTrigger(_pid, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void _setTrigger(int _pid, bool _netsync = true) { anim?.SetTrigger(_pid); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void _resetTrigger(int _pid, bool _netsync = true) { anim?.ResetTrigger(_pid); }
}

/// <summary>A controller that drives several bodies (first- and third-person).</summary>
public class AvatarMultiBodyController : AvatarController
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _setTrigger(int _pid, bool _netsync = true) { anim?.SetTrigger(_pid); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _resetTrigger(int _pid, bool _netsync = true) { anim?.ResetTrigger(_pid); }
}

public class AvatarLocalPlayerController : AvatarMultiBodyController { }

/// <summary>
/// The melee state: on its callbacks the owner of the animator strikes. Strikes counts them per
/// animator, since no damage is dealt here.
/// </summary>
public class AnimatorMeleeAttackState : StateMachineBehaviour
{
    public static readonly Dictionary<Animator, int> Strikes = new Dictionary<Animator, int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) => Strike(animator);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) => Strike(animator);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) => Strike(animator);

    private static void Strike(Animator animator) => Strikes[animator] = (Strikes.TryGetValue(animator, out int n) ? n : 0) + 1;
}
