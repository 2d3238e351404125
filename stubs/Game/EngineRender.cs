// Stand-in for the Unity engine's rendering types (UnityEngine, UnityEngine.Rendering,
// Unity.Collections). It is no renderer: a camera's Render runs its callbacks and command buffers
// and fills its target texture plainly with its background colour; textures keep RGBA bytes so
// GPU readbacks (completed on a later frame, as in the engine) and blits hand over real data.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Textures share one RGBA byte buffer that RenderTexture.Create allocates and Release drops;
    /// Camera.Render, Graphics.Blit and AsyncGPUReadback.Request read and write that buffer, so a
    /// readback of a texture that was never created or was released reports an error.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1 }
    public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        internal byte[] pixels;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = Enumerable.Repeat((byte)255, width * height * 4).ToArray(); }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4);
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }
        public bool IsCreated() => pixels != null;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }

        public bool Create()
        {
            if (width <= 0 || height <= 0 || width > 16384 || height > 16384) return false;
            if (pixels == null) pixels = new byte[width * height * 4];
            return true;
        }

        public void Release() { pixels = null; }

        internal void Fill(Color color)
        {
            Create();
            byte r = (byte)(Mathf.Clamp01(color.r) * 255), g = (byte)(Mathf.Clamp01(color.g) * 255), b = (byte)(Mathf.Clamp01(color.b) * 255), a = (byte)(Mathf.Clamp01(color.a) * 255);
            pixels[0] = r; pixels[1] = g; pixels[2] = b; pixels[3] = a;
            for (int filled = 4; filled < pixels.Length; filled *= 2) Buffer.BlockCopy(pixels, 0, pixels, filled, Math.Min(filled, pixels.Length - filled));
        }
    }

    public sealed class Shader : Object
    {
        private Shader(string name) { this.name = name; }
        public bool isSupported => true;
        /// <summary>The engine's built-in shaders are always there; any other name is not.</summary>
        public static Shader Find(string name) =>
            name == "Hidden/Internal-Colored" || name == "Unlit/Texture" || name == "Standard" ? new Shader(name) : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
        public Material(Shader shader) { this.shader = shader; }
        public void SetInt(string property, int value) { ints[property] = value; }
        public int GetInt(string property) => ints.TryGetValue(property, out int value) ? value : 0;
    }

    public sealed class Mesh : Object
    {
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial { get; set; }
        protected virtual Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.one);
        /// <summary>
        /// The size stays as in local space, ignoring rotation and scale, unlike Unity, whose world
        /// bounds grow to enclose the rotated and scaled box.
        /// </summary>
        public Bounds bounds { get { Bounds local = LocalBounds; return new Bounds(transform.position + transform.rotation * local.center, local.size); } }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        protected override Bounds LocalBounds => sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.one);
    }

    public sealed class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .1f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public Color backgroundColor { get; set; } = new Color(.19f, .3f, .47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public DepthTextureMode depthTextureMode { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public bool useOcclusionCulling { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }
        public float aspect => targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height;
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");

        /// <summary>
        /// The layer is not copied here, unlike Unity, whose CopyFrom also sets this camera's layer
        /// to the other camera's.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; cullingMask = other.cullingMask;
            depth = other.depth; backgroundColor = other.backgroundColor; clearFlags = other.clearFlags;
            depthTextureMode = other.depthTextureMode; stereoTargetEye = other.stereoTargetEye;
            useOcclusionCulling = other.useOcclusionCulling; rect = other.rect; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        public void AddCommandBuffer(CameraEvent stage, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(stage, out List<CommandBuffer> list)) buffers[stage] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent stage, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(stage, out List<CommandBuffer> list)) list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent stage) =>
            buffers.TryGetValue(stage, out List<CommandBuffer> list) ? list.ToArray() : new CommandBuffer[0];

        /// <summary>
        /// Renders once: callbacks, then the target is filled with the background colour; the
        /// command buffers' draws are counted, nothing is drawn.
        /// </summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            onPreRender?.Invoke(this);
            // The target is filled with the background colour whatever clearFlags says, unlike
            // Unity, which clears by clearFlags and so draws a skybox or keeps colour instead.
            targetTexture?.Fill(backgroundColor);
            foreach (List<CommandBuffer> list in buffers.Values) foreach (CommandBuffer buffer in list) buffer.executed += buffer.draws.Count;
            onPostRender?.Invoke(this);
        }

        public Ray ViewportPointToRay(Vector3 point)
        {
            // Rays are built as for a perspective camera even when orthographic is set, unlike
            // Unity, where an orthographic camera gives parallel rays from points across the view.
            float tan = Mathf.Sin(fieldOfView * .5f * Mathf.Deg2Rad) / Mathf.Cos(fieldOfView * .5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3((point.x * 2f - 1f) * tan * aspect, (point.y * 2f - 1f) * tan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public static class GeometryUtility
    {
        /// <summary>Left, right, bottom, top, near, far; normals point into the frustum.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform t = camera.transform;
            Vector3 eye = t.position, f = t.forward, u = t.up, r = t.right;
            if (camera.orthographic)
            {
                float h = camera.orthographicSize, w = h * camera.aspect;
                planes[0] = new Plane(r, eye - r * w); planes[1] = new Plane(-r, eye + r * w);
                planes[2] = new Plane(u, eye - u * h); planes[3] = new Plane(-u, eye + u * h);
            }
            else
            {
                float half = camera.fieldOfView * .5f * Mathf.Deg2Rad;
                float tanV = Mathf.Sin(half) / Mathf.Cos(half), tanH = tanV * camera.aspect;
                planes[0] = new Plane(Vector3.Cross(u, f - r * tanH), eye);
                planes[1] = new Plane(Vector3.Cross(f + r * tanH, u), eye);
                planes[2] = new Plane(Vector3.Cross(f - u * tanV, r), eye);
                planes[3] = new Plane(Vector3.Cross(r, f + u * tanV), eye);
            }
            planes[4] = new Plane(f, eye + f * camera.nearClipPlane);
            planes[5] = new Plane(-f, eye + f * camera.farClipPlane);
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                float radius = Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z;
                if (plane.GetDistanceToPoint(c) < -radius) return false;
            }
            return true;
        }
    }

    public static class Graphics
    {
        /// <summary>Copies with nearest-neighbour scaling.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            dest.Create();
            RenderTexture.active = dest;
            if (source.pixels == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    Buffer.BlockCopy(source.pixels, ((y * source.height / dest.height) * source.width + x * source.width / dest.width) * 4,
                        dest.pixels, (y * dest.width + x) * 4, 4);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum CameraEvent { BeforeForwardOpaque = 2, AfterForwardOpaque = 3, BeforeForwardAlpha = 4, AfterForwardAlpha = 5 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }

    public sealed class CommandBuffer
    {
        internal readonly List<(Renderer renderer, Material material)> draws = new List<(Renderer, Material)>();
        internal int executed;
        public string name { get; set; }
        public int drawCount => draws.Count;
        public void Clear() => draws.Clear();
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => draws.Add((renderer, material));
        public void Release() => draws.Clear();
    }

    /// <summary>
    /// A readback copies the texture when requested and completes on a later frame (or on
    /// WaitForCompletion), then calls back on the main thread.
    /// </summary>
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State
        {
            public byte[] data; public int width, height; public bool done, hasError;
            public Action<AsyncGPUReadbackRequest> callback; public int frame;
        }
        internal State state;
        public bool done => state == null || state.done;
        public bool hasError => state == null || state.hasError;
        public int width => state?.width ?? 0;
        public int height => state?.height ?? 0;
        public NativeArray<T> GetData<T>() where T : struct
        {
            // Only byte is accepted here, unlike Unity, which reinterprets the read bytes as any
            // struct type asked for.
            if (typeof(T) != typeof(byte) || state == null || !state.done || state.hasError) throw new InvalidOperationException("Readback data is not available.");
            return new NativeArray<T>((T[])(object)state.data);
        }
        public void WaitForCompletion() => AsyncGPUReadback.Complete(this);
    }

    public static class AsyncGPUReadback
    {
        private static readonly List<AsyncGPUReadbackRequest> pending = new List<AsyncGPUReadbackRequest>();

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat format, Action<AsyncGPUReadbackRequest> callback)
        {
            // mipIndex is ignored and the whole top level is copied, unlike Unity, which reads the
            // mip level asked for.
            var state = new AsyncGPUReadbackRequest.State { width = src.width, height = src.height, callback = callback, frame = Time.frameCount };
            if (src.pixels == null) state.hasError = true;
            else
            {
                state.data = (byte[])src.pixels.Clone();
                if (format == TextureFormat.BGRA32)
                    for (int i = 0; i < state.data.Length; i += 4) { byte r = state.data[i]; state.data[i] = state.data[i + 2]; state.data[i + 2] = r; }
            }
            var request = new AsyncGPUReadbackRequest { state = state };
            pending.Add(request);
            return request;
        }

        internal static void Complete(AsyncGPUReadbackRequest request)
        {
            if (request.state == null || request.state.done) return;
            pending.Remove(request);
            request.state.done = true;
            request.state.callback?.Invoke(request);
        }

        internal static void CompletePending()
        {
            foreach (AsyncGPUReadbackRequest request in pending.Where(r => r.state.frame < Time.frameCount).ToArray()) Complete(request);
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;
        internal NativeArray(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int index] => items[index];
        public void CopyTo(T[] array)
        {
            if (array.Length != items.Length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(items, array, items.Length);
        }
    }
}
