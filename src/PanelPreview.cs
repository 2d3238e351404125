/*
 * Publishes a small preview of the camera image to other processes through named shared memory.
 * Capture, at most twelve times a second and with one request in flight, downscales the source
 * into a 480x270 texture and requests a readback. Publish reverses the rows and writes them under
 * a named mutex. The block holds an 8-byte UTC tick timestamp followed by the BGRA pixels, 8 +
 * 518,400 bytes. Any setup or runtime error is stored in Fault and stops further captures.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zenvitia.BaseCam
{
    internal sealed class PanelPreview : IDisposable
    {
        private const int Width = 480, Height = 270;
        private const int DataOffset = 8;
        private MemoryMappedFile map;
        private MemoryMappedViewAccessor view;
        private Mutex gate;
        private RenderTexture thumbnail;
        private readonly byte[] pixels = new byte[Width * Height * 4];
        private readonly byte[] row = new byte[Width * 4];
        private AsyncGPUReadbackRequest request;
        private readonly Action<AsyncGPUReadbackRequest> completed;
        private bool busy, disposed;
        private float nextCapture;
        public string Fault { get; private set; }

        public PanelPreview(string session)
        {
            completed = Publish;
            // On any setup error the instance disposes itself, so disposed is set and Capture and
            // Publish become no-ops.
            try
            {
                // The session string makes the map and mutex names unique to this session.
                string name = "Local\\ZenvitiaBaseCamPreview_" + session;
                gate = new Mutex(false, name + "_lock");
                map = MemoryMappedFile.CreateOrOpen(name, DataOffset + pixels.Length);
                view = map.CreateViewAccessor();
                thumbnail = new RenderTexture(Width, Height, 0, RenderTextureFormat.ARGB32);
                if (!SystemInfo.supportsAsyncGPUReadback || !thumbnail.Create())
                    throw new InvalidOperationException("GPU-Vorschau nicht verfügbar.");
            }
            catch (Exception e) { Fault = e.Message; Dispose(); }
        }

        public void Capture(RenderTexture source, float now)
        {
            if (disposed || Fault != null || busy || now < nextCapture) return;
            nextCapture = now + 1f / 12f;
            // The active render target is saved and restored because Blit changes it.
            RenderTexture old = RenderTexture.active;
            try
            {
                Graphics.Blit(source, thumbnail);
                request = AsyncGPUReadback.Request(thumbnail, 0, TextureFormat.BGRA32, completed);
                busy = true;
            }
            catch (Exception e) { Fault = e.Message; }
            finally { RenderTexture.active = old; }
        }

        private void Publish(AsyncGPUReadbackRequest result)
        {
            busy = false;
            if (disposed || result.hasError) return;
            try
            {
                result.GetData<byte>().CopyTo(pixels);
                NdiOutput.FlipRows(pixels, Height, row);
                try
                {
                    // Zero timeout: if another process holds the lock, this frame is skipped
                    // rather than stalling the callback; an abandoned mutex still counts as
                    // acquired.
                    if (!gate.WaitOne(0)) return;
                }
                catch (AbandonedMutexException) { }
                try
                {
                    view.WriteArray(DataOffset, pixels, 0, pixels.Length);
                    // The timestamp is written after the pixels, so a reader holding the same
                    // mutex that sees a new value also sees the whole frame.
                    view.Write(0L, DateTime.UtcNow.Ticks);
                }
                finally { gate.ReleaseMutex(); }
            }
            catch (Exception e) { Fault = e.Message; }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Waits for an outstanding readback before freeing the texture it reads from.
            if (busy && !request.done) request.WaitForCompletion();
            if (thumbnail != null) { thumbnail.Release(); UnityEngine.Object.Destroy(thumbnail); }
            if (view != null) view.Dispose();
            if (map != null) map.Dispose();
            if (gate != null) gate.Dispose();
        }
    }
}
