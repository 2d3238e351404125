/*
 * Draws flat gray silhouettes over living players, zombies and animals in one camera's view. The
 * constructor builds five translucent gray materials and attaches one command buffer to the
 * camera. Prepare must run each frame to clear that buffer and record a draw for every visible
 * mesh part of each such entity. Dispose detaches the buffer and destroys the materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zenvitia.BaseCam
{
    /// <summary>
    /// Ephemeral silhouettes drawn before the camera's transparent pass. Each
    /// entity gets a stable gray value and the material never writes depth.
    /// </summary>
    internal sealed class ThermalOverlay : IDisposable
    {
        private const CameraEvent Stage = CameraEvent.BeforeForwardAlpha;
        private readonly Camera camera;
        private readonly CommandBuffer commands;
        private readonly Material[] heatLevels = new Material[5];
        private readonly List<Renderer> parts = new List<Renderer>();
        private readonly Plane[] planes = new Plane[6];

        public ThermalOverlay(Camera camera)
        {
            this.camera = camera;
            // Built-in shader whose depth, cull and blend states are driven by the properties set
            // below.
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null || !shader.isSupported)
                throw new InvalidOperationException("Wärmebild-Material fehlt.");
            for (int i = 0; i < heatLevels.Length; ++i)
            {
                // Gray levels 0.43, 0.565, 0.70, 0.835 and 0.97.
                float heat = 0.43f + 0.135f * i;
                var material = new Material(shader)
                {
                    color = new Color(heat, heat, heat, 0.85f),
                    hideFlags = HideFlags.HideAndDontSave
                };
                // An equal depth test limits drawing to surfaces already in the depth buffer, so
                // occluded parts stay hidden.
                material.SetInt("_ZTest", (int)CompareFunction.Equal);
                material.SetInt("_ZWrite", 0);
                material.SetInt("_Cull", (int)CullMode.Back);
                material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                heatLevels[i] = material;
            }
            commands = new CommandBuffer {name = "BaseCam thermal silhouettes"};
            camera.AddCommandBuffer(Stage, commands);
        }

        public void Prepare(World world, EntityPlayerLocal player, CameraAvatar avatar)
        {
            // Cleared first because the buffer stays attached; otherwise last frame's draws would
            // repeat.
            commands.Clear();
            GeometryUtility.CalculateFrustumPlanes(camera, planes);
            foreach (Entity entity in world.Entities.list)
            {
                var alive = entity as EntityAlive;
                if (alive == null || !alive.IsAlive()) continue;
                var marked = entity is EntityPlayer || entity is EntityZombie || entity is EntityAnimal;
                if (!marked) continue;
                // Entity id modulo 5 picks the level, e.g. id 7 gets level 2 (0.70); the uint cast
                // keeps negative ids in range.
                Material hot = heatLevels[(uint)alive.entityId % (uint)heatLevels.Length];
                // The local player in first-person view uses the avatar's body renderers instead
                // of the entity model.
                if (alive == player && avatar?.BodyRenderers != null && player.emodel.IsFPV)
                {
                    foreach (var body in avatar.BodyRenderers) Draw(body, hot);
                }
                else
                {
                    Transform model = alive.emodel?.GetModelTransform();
                    if (model == null) continue;
                    // parts is reused; this call replaces its contents with the active child
                    // renderers.
                    model.GetComponentsInChildren(false, parts);
                    foreach (var part in parts) Draw(part, hot);
                }
            }
        }

        private void Draw(Renderer part, Material hot)
        {
            // Skips parts that would not render: disabled, forced off, shadow-only, inactive, on a
            // layer the camera ignores, or outside the frustum.
            if (part == null || !part.enabled || part.forceRenderingOff ||
                part.shadowCastingMode == ShadowCastingMode.ShadowsOnly) return;
            if (!part.gameObject.activeInHierarchy) return;
            if ((camera.cullingMask & (1 << part.gameObject.layer)) == 0) return;
            if (!GeometryUtility.TestPlanesAABB(planes, part.bounds)) return;

            // Only skinned and mesh renderers yield a mesh; other renderer types are skipped.
            Mesh mesh = part is SkinnedMeshRenderer skinned ? skinned.sharedMesh :
                part is MeshRenderer ? part.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (mesh == null) return;
            // One draw per submesh, always with shader pass 0.
            for (int i = 0; i < mesh.subMeshCount; ++i)
                commands.DrawRenderer(part, hot, i, 0);
        }

        public void Dispose()
        {
            // Unity's null check skips removal if the camera was already destroyed.
            if (camera) camera.RemoveCommandBuffer(Stage, commands);
            commands.Release();
            foreach (var material in heatLevels) UnityEngine.Object.Destroy(material);
        }
    }
}
