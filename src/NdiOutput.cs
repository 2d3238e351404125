/*
 * Sends rendered frames to an NDI receiver. Capture reserves one of three readback slots and
 * starts an asynchronous GPU readback. OnReadback copies the finished pixels into whichever of two
 * buffers the sender thread is not using and marks that buffer pending. SendLoop, on its own
 * thread, takes the newest pending buffer, reverses its rows and submits it through the native
 * library. All hand-offs go through the gate lock and the wake event, sequence numbers stop a late
 * readback from replacing a newer frame, and any recorded failure halts further captures.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zenvitia.BaseCam
{
    /// <summary>
    /// Native NDI sender. Unity readback is asynchronous; its frame is delivered
    /// by a dedicated sender thread. A private copy lets Unity reuse its readback
    /// buffer immediately. At most three readbacks are in flight; further
    /// captures are dropped until a slot completes.
    /// </summary>
    internal sealed class NdiOutput : IDisposable
    {
        /// <summary>
        /// Bare file name: the constructor may preload this file from an NDI runtime folder so the
        /// imports below can bind to it; otherwise normal DLL search applies.
        /// </summary>
        private const string Dll = "Processing.NDI.Lib.x64.dll";

        /// <summary>
        /// Must match the native sender settings layout field for field; the bools are marshalled
        /// as single bytes and the name as an ANSI string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct Create
        {
            [MarshalAs(UnmanagedType.LPStr)] public string name;
            public IntPtr groups;
            [MarshalAs(UnmanagedType.U1)] public bool clockVideo;
            [MarshalAs(UnmanagedType.U1)] public bool clockAudio;
        }

        /// <summary>
        /// Native video frame descriptor passed by reference, so field order and sizes must match
        /// the library's layout exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Video
        {
            public int width;
            public int height;
            public int fourCC;
            public int rateN;
            public int rateD;
            public float aspect;
            public int format;
            public long timecode;
            public IntPtr data;
            public int stride;
            public IntPtr metadata;
            public long timestamp;
        }

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool NDIlib_initialize();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr NDIlib_send_create(ref Create settings);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void NDIlib_send_send_video_v2(IntPtr sender, ref Video frame);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void NDIlib_send_destroy(IntPtr sender);

        /// <summary>
        /// One in-flight readback; busy is only changed under gate, and completed is built once per
        /// slot so every request reuses the same delegate.
        /// </summary>
        private sealed class ReadbackSlot
        {
            public bool busy;
            public long sequence;
            public AsyncGPUReadbackRequest request;
            public Action<AsyncGPUReadbackRequest> completed;
        }

        private readonly int fps;
        private readonly Thread worker;
        /// <summary>
        /// Three slots cap concurrent readbacks; a Capture that finds all of them busy counts a
        /// drop.
        /// </summary>
        private readonly ReadbackSlot[] readbacks = new ReadbackSlot[3];
        /// <summary>
        /// Double buffer: OnReadback always writes the one not indexed by working, so the sender
        /// thread's buffer never changes mid-send.
        /// </summary>
        private readonly byte[][] buffers;
        /// <summary>
        /// Width of the frame held in each buffer; the height is derived from the buffer length.
        /// </summary>
        private readonly int[] widths = new int[2];
        private readonly object gate = new object();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly IntPtr sender;
        /// <summary>
        /// Buffer index ready for sending, or -1; guarded by gate.
        /// </summary>
        private int pending = -1;
        /// <summary>
        /// Buffer index the sender thread currently owns, or -1.
        /// </summary>
        private int working = -1;
        private bool stopping;
        /// <summary>
        /// Empty means healthy; any non-empty message makes Capture and OnReadback return early.
        /// </summary>
        private string failure = "";
        /// <summary>
        /// requestedSequence numbers each Capture; deliveredSequence is the newest one copied out.
        /// </summary>
        private long requestedSequence, deliveredSequence;
        private long sent, dropped, errors;

        public string Status
        {
            get
            {
                // Counters are read with Interlocked so the 64-bit values are not torn while other
                // threads update them.
                return "submitted=" + Interlocked.Read(ref sent) +
                    ", backpressureDrops=" + Interlocked.Read(ref dropped) +
                    ", errors=" + Interlocked.Read(ref errors) +
                    ", fault=" + failure;
            }
        }

        public NdiOutput(int width, int height, int fps)
        {
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                throw new InvalidOperationException("Async GPU readback unavailable; NDI disabled.");
            }
            this.fps = fps;
            for (int i = 0; i < readbacks.Length; ++i)
            {
                var slot = new ReadbackSlot();
                // The lambda captures this iteration's slot, so the callback knows which slot to
                // free.
                slot.completed = frame => OnReadback(slot, frame);
                readbacks[i] = slot;
            }
            // Search order: V6 process variable, V6 machine variable, then the same pair for V5;
            // the first non-null value wins.
            string runtime = Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V6")
                ?? Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V6", EnvironmentVariableTarget.Machine)
                ?? Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V5")
                ?? Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V5", EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrEmpty(runtime))
            {
                string candidate = Path.Combine(runtime, Dll);
                // A missing file falls back to default resolution; only a file that exists but
                // fails to load is an error.
                if (File.Exists(candidate) && LoadLibraryEx(candidate, IntPtr.Zero, 0x00000008) == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Official NDI runtime DLL could not be loaded.");
                }
            }
            if (!NDIlib_initialize())
            {
                throw new InvalidOperationException("NDI initialization failed.");
            }
            var settings = new Create {name = "ZENVITIA_BASECAM", clockVideo = false, clockAudio = false};
            sender = NDIlib_send_create(ref settings);
            if (sender == IntPtr.Zero)
            {
                throw new InvalidOperationException("NDI sender creation failed.");
            }
            // Initial size only; OnReadback reallocates a buffer whenever a readback's byte count
            // differs, e.g. 1920x1080 needs 8,294,400 bytes.
            buffers = new[] {new byte[width * height * 4], new byte[width * height * 4]};
            // Background thread, so it does not keep the process alive if Dispose is never
            // reached.
            worker = new Thread(SendLoop) {IsBackground = true, Name = "BaseCam NDI"};
            worker.Start();
        }

        public void Capture(RenderTexture texture)
        {
            ReadbackSlot slot = null;
            lock (gate)
            {
                // Ignored captures here do not count as drops.
                if (stopping || failure.Length > 0) return;
                foreach (var candidate in readbacks)
                {
                    if (!candidate.busy) { slot = candidate; break; }
                }
                if (slot == null)
                {
                    Interlocked.Increment(ref dropped);
                    return;
                }
                slot.busy = true;
                // The sequence is assigned under the lock, so numbers strictly increase in request
                // order.
                slot.sequence = ++requestedSequence;
            }
            try
            {
                slot.request = AsyncGPUReadback.Request(texture, 0, TextureFormat.RGBA32, slot.completed);
            }
            catch
            {
                // Frees the slot if the request could not be issued, so a failed call does not
                // permanently shrink the pool.
                lock (gate) slot.busy = false;
                throw;
            }
        }

        private void OnReadback(ReadbackSlot slot, AsyncGPUReadbackRequest completed)
        {
            lock (gate)
            {
                // Freed first so every return path below releases the slot.
                slot.busy = false;
                if (stopping || failure.Length > 0) return;
                if (completed.hasError)
                {
                    Interlocked.Increment(ref errors);
                    return;
                }
                // Completions can arrive out of order; if sequence 5 was already delivered, a late
                // sequence 4 is dropped rather than replacing newer pixels.
                if (slot.sequence <= deliveredSequence)
                {
                    Interlocked.Increment(ref dropped);
                    return;
                }
                deliveredSequence = slot.sequence;
                // Working 0 gives target 1; working 1 or -1 gives target 0.
                int target = working == 0 ? 1 : 0;
                // An unsent pending frame is about to be superseded, so it counts as a drop.
                if (pending >= 0) Interlocked.Increment(ref dropped);
                try
                {
                    // The copy happens under the lock, so the worker cannot claim this buffer
                    // until pending is set below.
                    var source = completed.GetData<byte>();
                    if (buffers[target].Length != source.Length) buffers[target] = new byte[source.Length];
                    widths[target] = completed.width;
                    source.CopyTo(buffers[target]);
                }
                catch (Exception error)
                {
                    failure = error.Message;
                    Interlocked.Increment(ref errors);
                    return;
                }
                pending = target;
                wake.Set();
            }
        }

        private void SendLoop()
        {
            try
            {
                byte[] row = null;
                while (true)
                {
                    // Several Set calls before this wait collapse into one wake, which is enough
                    // because only the newest pending buffer is sent.
                    wake.WaitOne();
                    lock (gate)
                    {
                        // Breaking here goes straight to the outer finally, which destroys the
                        // sender.
                        if (stopping) break;
                        int index = pending;
                        pending = -1;
                        // Claiming the index under the lock is what keeps OnReadback from choosing
                        // it as its target.
                        working = index;
                    }
                    try
                    {
                        // A wake with nothing pending just waits again.
                        if (working < 0) continue;
                        int width = widths[working];
                        // At width 1920, 8,294,400 bytes / 7,680 bytes per row = 1080 rows.
                        int rows = buffers[working].Length / (width * 4);
                        // The scratch row is reused across frames and reallocated only when the
                        // width changes.
                        if (row == null || row.Length != width * 4) row = new byte[width * 4];
                        FlipRows(buffers[working], rows, row);
                        // Pinned for the native call so the GC cannot move the array while the
                        // library reads it.
                        var handle = GCHandle.Alloc(buffers[working], GCHandleType.Pinned);
                        try
                        {
                            var frame = new Video
                            {
                                width = width,
                                height = rows,
                                fourCC = 0x58424752,
                                rateN = fps,
                                rateD = 1,
                                aspect = 16f / 9f,
                                format = 1,
                                timecode = long.MaxValue,
                                data = handle.AddrOfPinnedObject(),
                                stride = width * 4
                            };
                            NDIlib_send_send_video_v2(sender, ref frame);
                            Interlocked.Increment(ref sent);
                        }
                        finally
                        {
                            // Clearing working under the lock lets later readbacks target this
                            // buffer again.
                            handle.Free();
                            lock (gate) working = -1;
                        }
                    }
                    catch (Exception error)
                    {
                        // A send error ends the loop and also blocks further captures through
                        // failure.
                        lock (gate) failure = error.Message;
                        Interlocked.Increment(ref errors);
                        break;
                    }
                }
            }
            finally { NDIlib_send_destroy(sender); }
        }

        /// <summary>
        /// Reverses row order in place by swapping rows from the outside in, with row as scratch
        /// and its length as the stride. With 4 rows of stride 8 it swaps offsets 0 and 24, then 8
        /// and 16; an odd middle row stays put, and 0 or 1 rows do nothing.
        /// </summary>
        internal static void FlipRows(byte[] pixels, int rows, byte[] row)
        {
            int stride = row.Length;
            for (int top = 0, bottom = (rows - 1) * stride; top < bottom; top += stride, bottom -= stride)
            {
                Buffer.BlockCopy(pixels, top, row, 0, stride);
                Buffer.BlockCopy(pixels, bottom, pixels, top, stride);
                Buffer.BlockCopy(row, 0, pixels, bottom, stride);
            }
        }

        /// <summary>
        /// Blocks until every busy request has completed, so no readback is left in flight.
        /// </summary>
        public void DrainReadbacks()
        {
            foreach (var slot in readbacks) if (slot.busy && !slot.request.done) slot.request.WaitForCompletion();
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Repeated Dispose calls return here.
                if (stopping) return;
                stopping = true;
                // Stopping is set before the wake, so the worker sees it after WaitOne and exits
                // instead of sending.
                wake.Set();
            }
            // SendLoop destroys the sender itself; the wait handle is only
            // released once that thread has exited.
            DrainReadbacks();
            // On timeout the wait handle is kept, because the worker may still be using it.
            if (!worker.Join(2000)) { Log.Warning("[BaseCam] NDI worker still finishing native send."); return; }
            wake.Dispose();
        }
    }
}
