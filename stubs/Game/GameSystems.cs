// Stand-in for the game's systems around the world (the host program): occlusion culling of world
// sections, the console window and console commands, the XUi HUD windows and their texture widget,
// chunk observers that load the chunks around them over a few frames, and the connection with its
// net packages (single player or host: this game is the server; as a client of a remote server,
// packages go through serialisation to the server side and back, on a later frame).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public class OcclusionManager : MonoBehaviour
{
    public static OcclusionManager Instance { get; private set; }

    public struct RenderItem
    {
        public Renderer renderer;
        public ShadowCastingMode shadowMode;
    }

    public class OcclusionEntry
    {
        public int index;
        public RenderItem[] renderItems = new RenderItem[4];
        public int renderItemsUsed;
        public bool isVisible, isAreaFound;
        public Vector3 centerPos, size;
    }

    public readonly List<OcclusionEntry> usedEntries = new List<OcclusionEntry>();
    public uint[] visibleData;
    private readonly Plane[] planes = new Plane[6];

    private void Awake() { Instance = this; }
    private void OnDestroy() { if (Instance == this) Instance = null; }

    internal void Add(Renderer renderer, Vector3 size)
    {
        var entry = new OcclusionEntry { index = usedEntries.Count, isAreaFound = true, centerPos = renderer.transform.position, size = size, renderItemsUsed = 1 };
        entry.renderItems[0] = new RenderItem { renderer = renderer, shadowMode = renderer.shadowCastingMode };
        usedEntries.Add(entry);
        visibleData = new uint[(usedEntries.Count + 31) / 32];
    }

    /// <summary>
    /// Each frame the sections in the main camera's view are marked visible, and the mask is
    /// applied.
    /// </summary>
    private void LateUpdate()
    {
        // The stub marks a section visible only when its box meets the main camera's view frustum.
        // It does not test whether other geometry hides the section, unlike the game's occlusion
        // culling, which also hides sections behind others.
        Camera view = Camera.main;
        if (view == null) return;
        GeometryUtility.CalculateFrustumPlanes(view, planes);
        Array.Clear(visibleData, 0, visibleData.Length);
        foreach (OcclusionEntry entry in usedEntries)
            if (GeometryUtility.TestPlanesAABB(planes, new Bounds(entry.centerPos, entry.size)))
                visibleData[entry.index >> 5] |= 1u << (entry.index & 31);
        UpdateVisibility(visibleData);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisibility(uint[] _bits)
    {
        foreach (OcclusionEntry entry in usedEntries)
        {
            entry.isVisible = (_bits[entry.index >> 5] & (1u << (entry.index & 31))) != 0;
            for (int i = 0; i < entry.renderItemsUsed; i++)
            {
                Renderer renderer = entry.renderItems[i].renderer;
                if (renderer == null) continue;
                renderer.forceRenderingOff = !entry.isVisible;
                renderer.shadowCastingMode = entry.isVisible ? entry.renderItems[i].shadowMode : ShadowCastingMode.Off;
            }
        }
    }
}

public struct CommandSenderInfo
{
    public bool IsLocalGame;
}

public abstract class ConsoleCmdAbstract
{
    public abstract string[] getCommands();
    public abstract string getDescription();
    public abstract void Execute(List<string> _params, CommandSenderInfo _senderInfo);
}

public class SdtdConsole : SingletonMonoBehaviour<SdtdConsole>
{
    private readonly Dictionary<string, ConsoleCmdAbstract> commands = new Dictionary<string, ConsoleCmdAbstract>();
    public readonly List<string> Lines = new List<string>();

    /// <summary>Every console command class of the game and the loaded mods, found by reflection.</summary>
    internal void RegisterCommands()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException error) { types = error.Types.Where(t => t != null).ToArray(); }
            foreach (Type type in types.Where(t => typeof(ConsoleCmdAbstract).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
            {
                var command = (ConsoleCmdAbstract)Activator.CreateInstance(type);
                foreach (string name in command.getCommands()) commands[name] = command;
            }
        }
    }

    public void Output(string _line)
    {
        lock (Lines) Lines.Add(_line);
        Console.WriteLine(_line);
    }

    public void ExecuteSync(string _command, CommandSenderInfo _senderInfo)
    {
        string[] words = _command.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        // The stub runs tp and teleport itself and accepts only three coordinates. In the game,
        // teleport is a console command class of its own with further argument forms.
        if (words[0] == "tp" || words[0] == "teleport") { Teleport(words); return; }
        if (!commands.TryGetValue(words[0], out ConsoleCmdAbstract command)) { Output("*** ERROR: unknown command '" + words[0] + "'"); return; }
        command.Execute(words.Skip(1).ToList(), _senderInfo);
    }

    private void Teleport(string[] words)
    {
        EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
        if (player == null || words.Length != 4 || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
            !float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
            !float.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
        { Output("Usage: tp x y z"); return; }
        player.SetPosition(new Vector3(x, y, z));
        Output("Teleported to " + player.GetPosition());
    }
}

/// <summary>The in-game console window: a typed line goes to the console.</summary>
public class GUIWindowConsole : MonoBehaviour
{
    private UnityEngine.UI.InputField commandField;

    private void Awake() { commandField = gameObject.AddComponent<UnityEngine.UI.InputField>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterCommand(string _command)
    {
        commandField.text = "";
        SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(_command, new CommandSenderInfo { IsLocalGame = true });
    }
}

public class LocalPlayerUI : MonoBehaviour
{
    public XUi xui;
}

public class XUiV_Window
{
    public string Name;
    public Transform UiTransform;
    public Vector2 Size;
}

/// <summary>The HUD: windows by name, each with a UI transform in screen units around the centre.</summary>
public class XUi : MonoBehaviour
{
    private readonly Dictionary<string, XUiV_Window> windows = new Dictionary<string, XUiV_Window>();
    public XUiV_Window GetWindow(string _name) => windows.TryGetValue(_name, out XUiV_Window window) ? window : null;

    internal void AddWindow(string name, Vector3 position, Vector2 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = position;
        windows[name] = new XUiV_Window { Name = name, UiTransform = go.transform, Size = size };
    }
}

/// <summary>The UI's texture widget, drawn by the HUD at its transform.</summary>
public class UITexture : MonoBehaviour
{
    public Texture mainTexture;
    public int width = 100, height = 100, depth;
}

public class Chunk
{
    public readonly int X, Z;
    public Chunk(int x, int z) { X = x; Z = z; }
}

public class ChunkManager
{
    public class ChunkObserver
    {
        public Vector3 position;
        public int viewDim;
        public int entityIdToSendChunksTo;
    }

    // A few chunks are loaded each frame, nearest to an observer first.
    private const int LoadsPerFrame = 12;
    private readonly Dictionary<long, Chunk> chunks = new Dictionary<long, Chunk>();
    private readonly List<ChunkObserver> observers = new List<ChunkObserver>();
    public IReadOnlyList<ChunkObserver> Observers => observers;
    public int LoadedCount => chunks.Count;

    private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
    public Chunk GetChunk(int x, int z) => chunks.TryGetValue(Key(x, z), out Chunk chunk) ? chunk : null;

    public ChunkObserver AddChunkObserver(Vector3 position, int viewDim, int entityId)
    {
        var observer = new ChunkObserver { position = position, viewDim = viewDim, entityIdToSendChunksTo = entityId };
        observers.Add(observer);
        return observer;
    }

    public void RemoveChunkObserver(ChunkObserver observer) => observers.Remove(observer);

    internal void Tick()
    {
        var wanted = new Dictionary<long, (int x, int z, int distance)>();
        foreach (ChunkObserver observer in observers)
        {
            int cx = World.toChunkXZ(Mathf.FloorToInt(observer.position.x)), cz = World.toChunkXZ(Mathf.FloorToInt(observer.position.z));
            for (int x = cx - observer.viewDim; x <= cx + observer.viewDim; x++)
                for (int z = cz - observer.viewDim; z <= cz + observer.viewDim; z++)
                {
                    int distance = Math.Max(Math.Abs(x - cx), Math.Abs(z - cz));
                    long key = Key(x, z);
                    if (!wanted.TryGetValue(key, out var known) || known.distance > distance) wanted[key] = (x, z, distance);
                }
        }
        foreach (long key in chunks.Keys.Where(k => !wanted.ContainsKey(k)).ToList()) chunks.Remove(key);
        // The stub's chunks are empty objects holding only their coordinates, where the game loads
        // or generates their blocks before they become available.
        foreach (var missing in wanted.Where(w => !chunks.ContainsKey(w.Key)).OrderBy(w => w.Value.distance).Take(LoadsPerFrame).ToList())
            chunks[missing.Key] = new Chunk(missing.Value.x, missing.Value.z);
    }
}

public class PooledBinaryReader : BinaryReader { public PooledBinaryReader(Stream input) : base(input) { } }
public class PooledBinaryWriter : BinaryWriter { public PooledBinaryWriter(Stream output) : base(output) { } }

public abstract class NetPackage
{
    public ClientInfo Sender { get; set; }
    public abstract void read(PooledBinaryReader _reader);
    public abstract void write(PooledBinaryWriter _writer);
    public abstract void ProcessPackage(World _world, GameManager _callbacks);
    public abstract int GetLength();
}

public static class NetPackageManager
{
    public static T GetPackage<T>() where T : NetPackage, new() => new T();
}

public class ClientInfo
{
    public int entityId;
    /// <summary>
    /// In the stub, the package goes through serialisation into this process's own queue with no
    /// sender and is processed on the next frame. The game instead sends it over the network to
    /// that client.
    /// </summary>
    public void SendPackage(NetPackage _package) => SingletonMonoBehaviour<ConnectionManager>.Instance.Deliver(_package, null);
}

/// <summary>
/// The connection: IsServer in single player and on a host. With IsServer false the game is a
/// client of a remote server, which the stand-in runs in this process: packages are written,
/// read back into a new instance (the game finds package classes by reflection) and processed on
/// the next frame.
/// </summary>
public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    private readonly List<NetPackage> queue = new List<NetPackage>();
    public bool IsServer { get; set; } = true;
    public bool IsClient => !IsServer;

    public void SendToServer(NetPackage _package)
    {
        if (IsServer) throw new InvalidOperationException("SendToServer on the server.");
        EntityPlayerLocal player = GameManager.Instance.World.GetPrimaryPlayer();
        Deliver(_package, new ClientInfo { entityId = player.entityId });
    }

    internal void Deliver(NetPackage package, ClientInfo sender)
    {
        var stream = new MemoryStream();
        package.write(new PooledBinaryWriter(stream));
        stream.Position = 0;
        var copy = (NetPackage)Activator.CreateInstance(package.GetType());
        copy.read(new PooledBinaryReader(stream));
        copy.Sender = sender;
        queue.Add(copy);
    }

    internal void ProcessPackages()
    {
        NetPackage[] ready = queue.ToArray();
        queue.Clear();
        foreach (NetPackage package in ready) package.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
    }
}
