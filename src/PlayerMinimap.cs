using System;
using UnityEngine;

namespace Zenvitia.BaseCam
{
    /// <summary>
    /// A small top-down map of the area around the player on the HUD, beside the quest tracker and
    /// clear of the toolbelt. A disabled orthographic camera above the player renders it a few
    /// times a second into a texture widget of the game's UI.
    /// </summary>
    internal sealed class PlayerMinimap : IDisposable
    {
        private const int Size = 192;
        private const float Height = 120f, Span = 48f, Interval = .25f;
        private readonly XUi ui;
        private readonly Camera camera;
        private readonly RenderTexture texture;
        private readonly UITexture widget;
        private float nextRender;

        public PlayerMinimap(XUi ui, XUiV_Window questTracker, XUiV_Window toolbelt)
        {
            this.ui = ui;
            GameObject view = new GameObject("ZENVITIA BaseCam Minimap Camera");
            camera = view.AddComponent<Camera>();
            camera.enabled = false;
            camera.orthographic = true;
            camera.orthographicSize = Span;
            camera.farClipPlane = Height + 200f;
            texture = new RenderTexture(Size, Size, 16, RenderTextureFormat.ARGB32) { name = "ZENVITIA_BASECAM_MINIMAP" };
            if (!texture.Create()) { Dispose(); throw new InvalidOperationException("Minimap texture could not be created."); }
            camera.targetTexture = texture;
            GameObject panel = new GameObject("ZENVITIA BaseCam Minimap");
            panel.transform.SetParent(questTracker.UiTransform, false);
            widget = panel.AddComponent<UITexture>();
            widget.mainTexture = texture;
            widget.width = widget.height = Size;
            // Left of the quest tracker at its top; raised when that would reach into the toolbelt.
            Vector3 place = new Vector3(-Size - 8f, 0f, 0f);
            float beltTop = toolbelt.UiTransform.position.y + toolbelt.Size.y * .5f;
            float bottom = questTracker.UiTransform.position.y - Size;
            if (bottom < beltTop + 8f) place.y += beltTop + 8f - bottom;
            panel.transform.localPosition = place;
        }

        public bool BelongsTo(XUi current) { return current != null && current == ui; }

        public void Update(EntityPlayerLocal player, bool visible)
        {
            widget.gameObject.SetActive(visible);
            if (!visible || Time.realtimeSinceStartup < nextRender) return;
            nextRender = Time.realtimeSinceStartup + Interval;
            // North up, looking straight down at the player.
            camera.transform.SetPositionAndRotation(player.GetPosition() + Vector3.up * Height - Origin.position, Quaternion.Euler(90f, 0f, 0f));
            camera.Render();
        }

        public void Dispose()
        {
            if (camera != null) { camera.targetTexture = null; UnityEngine.Object.Destroy(camera.gameObject); }
            if (texture != null) { texture.Release(); UnityEngine.Object.Destroy(texture); }
            if (widget != null) UnityEngine.Object.Destroy(widget.gameObject);
        }
    }
}
