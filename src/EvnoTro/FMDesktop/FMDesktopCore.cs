/*
 * Captures desktop monitors and the mouse cursor through a ScreenCaptureManager and turns the
 * newest raw images into Unity textures. The capture callbacks GetFrame and GetCursor copy image
 * bytes into small bounded queues, one per FMMonitor plus one for the cursor in FMDesktopManager.
 * CursorCheckerAsync, started by StartAll, loops until stop or cancellation. Each pass uploads the
 * newest queued cursor image into a three-slot texture ring, then calls each FMMonitor's
 * UpdateFrameTask to do the same into its two-slot ring. A monitor's pixels are queued only while
 * its request count is positive, which RequestUpdate sets. Readers use the ready index to get the
 * last fully uploaded texture.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Collections;


namespace EvnoTro.FMDesktop
{
    /// <summary>
    /// Shared helper used by both the monitor ring and the cursor ring.
    /// </summary>
    public static class FMDesktopCore
    {
        /// <summary>
        /// Replaces the texture through ref when it is missing or its size differs, so the caller's
        /// array slot ends up holding a texture that matches the incoming image. A texture that
        /// already matches is left as is and keeps its contents.
        /// </summary>
        public static void CheckTextureResolution(ref Texture2D inputTexture, int inputWidth, int inputHeight)
        {
            if (inputTexture == null || inputTexture.width != inputWidth || inputTexture.height != inputHeight)
            {
                if (inputTexture != null)
                {
                    // DestroyImmediate releases the old texture right away instead of at frame
                    // end, before one of the new size is made.
                    MonoBehaviour.DestroyImmediate(inputTexture);
                    System.GC.Collect();
                }

                // BGRA32 gives 4 bytes per pixel, the size GetCursor assumes for cursor data.
                // Linear color with no mipmaps lets raw bytes load unchanged, and point filtering
                // with clamp keeps the pixels sharp at the edges.
                inputTexture = new Texture2D(inputWidth, inputHeight, TextureFormat.BGRA32, false, true)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
                inputTexture.Apply();
            }
        }

    }


    /// <summary>
    /// Per-monitor state: capture geometry written by GetFrame, a bounded queue of copied frames,
    /// and a two-slot texture ring filled by UpdateFrameTask.
    /// </summary>
    [System.Serializable]
    public class FMMonitor
    {
        public float Scaling = 1.0f;
        public int FrameWidth = 1;
        public int FrameHeight = 1;
        /// <summary>
        /// Bytes per pixel as GetFrame derives it from BytesToNextRow / FrameWidth, e.g. 7680 /
        /// 1920 = 4.
        /// </summary>
        public int FrameStride = 1;
        /// <summary>
        /// Backing field for the request count, read and written only through Interlocked calls so
        /// the 64-bit value is handled atomically.
        /// </summary>
        private long _requestUpdateCount = 0;
        public int MonitorOffsetX;
        public int MonitorOffsetY;
        private int requestUpdateCount
        {
            get { return (int)System.Threading.Interlocked.Read(ref _requestUpdateCount); }
            set { System.Threading.Interlocked.Exchange(ref _requestUpdateCount, value); }
        }

        public int GetRequestUpdateCount()
        {
            return requestUpdateCount;
        }

        public int DecreaseRequestUpdateCount()
        {
            // Returns the value from before the decrement, which is one atomic operation.
            return (int)System.Threading.Interlocked.Decrement(ref _requestUpdateCount) + 1;
        }

        /// <summary>
        /// Lets the next two captured frames of this monitor be queued. GetFrame decrements the
        /// count each time it copies, so it goes 2 → 1 → 0, and then copying pauses until this is
        /// called again. A repeat call resets the count to 2 rather than adding to it.
        /// </summary>
        public void RequestUpdate()
        {
            requestUpdateCount = 2;
        }

        /// <summary>
        /// False until the first successful upload, and false again after a failed upload into the
        /// slot that was ready. While the index is -1, GetTextureFrameReady would index out of
        /// range.
        /// </summary>
        public bool IsFrameTextureReady()
        {
            return textureFrameID_ready >= 0;
        }


        /// <summary>
        /// Each queued frame owns an unmanaged copy of its bytes, which Dispose or FreeHGlobal must
        /// release.
        /// </summary>
        private ConcurrentQueue<FMDesktopFrame> appendQueueFrameDataArray = new ConcurrentQueue<FMDesktopFrame>();
        /// <summary>
        /// Keeps the queue short: when more than two frames are waiting, the oldest is removed and
        /// freed before the new copy is added. The copy detaches the queued bytes from ptr.
        /// </summary>
        public void EnqueueFrameDataArray(IntPtr ptr, int length)
        {
            if (appendQueueFrameDataArray.Count > 2)
            {
                if (appendQueueFrameDataArray.TryDequeue(out FMDesktopFrame oldest))
                {
                    oldest.Dispose();
                }
            }

            FMDesktopFrame frame = new FMDesktopFrame();
            frame.RGBPtr    = FMCoreTools.CopyToIntPtr(ptr, length);
            frame.RGBLength = length;
            appendQueueFrameDataArray.Enqueue(frame);

        }

        /// <summary>
        /// Drains the queue and keeps only the newest frame, freeing the unmanaged bytes of every
        /// older one; e.g. with A, B and C queued, it frees A and B and returns C. An empty queue
        /// yields a frame whose RGBPtr is IntPtr.Zero, which UpdateFrameTask treats as nothing to
        /// upload.
        /// </summary>
        public FMDesktopFrame DequeueLatestFrameData()
        {
            FMDesktopFrame result = new FMDesktopFrame();
            result.RGBPtr = IntPtr.Zero;
            result.RGBLength = 0;

            while (appendQueueFrameDataArray.TryDequeue(out FMDesktopFrame frame))
            {
                if(result.RGBPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(result.RGBPtr);
                }

                result = frame;
            }
            return result;
        }


        private int textureFrameID_current = 0;

        //update textureFrameArray to deal with read 
        int textureFrameID_last = 0;
        /// <summary>
        /// Advances the ring and remembers the slot being left; with two slots, current 1 becomes 0
        /// and last becomes 1.
        /// </summary>
        private void updateTextureFrameID()
        {
            textureFrameID_last = textureFrameID_current;

            textureFrameID_current++;
            if (textureFrameID_current >= textureFrameArray.Length)
                textureFrameID_current = 0;
        }

        //get the current texture which will be load then go next
        public Texture2D GetTextureFrame()
        {
            return textureFrameArray[textureFrameID_current];
        }

        //get the texture which has been fully rendered
        public Texture2D GetTextureFrameReady()
        {
            return textureFrameArray[textureFrameID_ready];
        }

        //get the last texture which is in between I/O
        //it is useful when asynchronous texture load required
        //like : textureSlot 012 (x:not completed yet) | 1st: t0 | 2nd: t1 | 3rd: t2
        //         3rd                 2nd                     1st(return)
        public Texture2D GetTextureFrameBuffered()
        {
            return textureFrameArray[textureFrameID_last];
        }

        //To reduce amount of memory
        public void SetTextureFrameNoLongerReadable()
        {
            // Apply with makeNoLongerReadable set to true drops the CPU-side copy of the current
            // slot's texture.
            if (textureFrame != null && textureFrame.isReadable)
                textureFrame.Apply(false, true);
        }


        #region Texture2D properties
        //local variable
        Texture2D textureFrame
        {
            get { return textureFrameArray[textureFrameID_current]; }
        }
        #endregion


        /// <summary>
        /// Frees every queued frame and destroys each texture in the ring, leaving null slots that
        /// CheckTextureResolution recreates on the next upload.
        /// </summary>
        public void DestroyTextureFrames()
        {
            for (int index = 0; index < textureFrameArray.Length; index++)
            {
                while (appendQueueFrameDataArray.TryDequeue(out FMDesktopFrame frame))
                {
                    frame.Dispose();
                }

                if (textureFrameArray[index] != null)
                {
                    MonoBehaviour.DestroyImmediate(textureFrameArray[index]);
                    textureFrameArray[index] = null;
                }
            }

            System.GC.Collect();
        }


        /// <summary>
        /// Does all its work synchronously and returns an already completed task. The result is
        /// true when a frame was uploaded, and false when the queue was empty, the newest frame had
        /// no data, or the upload threw.
        /// </summary>
        public Task<bool> UpdateFrameTask()
        {
            bool result = false;
            if (appendQueueFrameDataArray.IsEmpty == false)
            {
                FMDesktopFrame frame = DequeueLatestFrameData();

                try
                {
                    if (frame != null && frame.RGBPtr != IntPtr.Zero)
                    {
                        // The TempJob allocation is released by frame.Dispose in the finally
                        // block.
                        frame.RGBNativeArray = EvnoTro.FMCoreTools.ConvertToNativeArray(frame.RGBPtr, frame.RGBLength, Allocator.TempJob);

                        // The slot is advanced before writing, so with two slots the texture
                        // marked ready by the previous upload stays intact while the other one is
                        // filled.
                        updateTextureFrameID();

                        FMDesktopCore.CheckTextureResolution(ref textureFrameArray[textureFrameID_current], FrameWidth, FrameHeight);
                        // Too few bytes for width × height × 4 make LoadRawTextureData throw,
                        // which sends control to the catch block.
                        textureFrame.LoadRawTextureData<byte>(frame.RGBNativeArray);
                        // Apply(false) uploads the bytes without generating mipmaps; only after it
                        // does the slot become the ready one.
                        textureFrame.Apply(false);
                        
                        textureFrameID_ready = textureFrameID_current;

                        result = true;
                    }
                }
                catch
                {
                    // A failed upload invalidates its slot: if readers were pointed at it, the
                    // ready index is reset to none, and the texture is destroyed so the next pass
                    // recreates it.
                    if (textureFrameID_ready == textureFrameID_current)
                    {
                        textureFrameID_ready = -1;
                    }

                    if (textureFrameArray[textureFrameID_current] != null)
                    {
                        MonoBehaviour.DestroyImmediate(textureFrameArray[textureFrameID_current]);
                        textureFrameArray[textureFrameID_current] = null;
                    }
                }
                finally
                {
                    // Frees both the native array and the unmanaged copy, whether the upload
                    // worked or not.
                    if(frame != null)
                        frame.Dispose();
                }

            }
            return Task.FromResult(result);
        }
   
        

        #region Variables for Desktop
        /// <summary>
        /// Two slots, so one can be read as ready while the other is written.
        /// </summary>
        Texture2D[] textureFrameArray = new Texture2D[2];
        
        /// <summary>
        /// -1 means no texture has been uploaded yet.
        /// </summary>
        int textureFrameID_ready = -1;
        #endregion

    }

    /// <summary>
    /// Unity component that owns the capture session, the cursor queue and cursor texture ring, and
    /// one FMMonitor per detected monitor.
    /// </summary>
    public class FMDesktopManager : MonoBehaviour
    {
        #region ScreenCaptureConfig
        /// <summary>
        /// Set by the first Awake and cleared by StopAll when it still refers to this component.
        /// </summary>
        public static FMDesktopManager instance;

        private ScreenCaptureManager screenCaptureManager;
        private void Awake()
        {
            // A second instance destroys its own component and leaves the instance as it is.
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }

            instance = this;
        }

        public bool IsCapturing(){
            if(screenCaptureManager == null)
                return false;

            if (screenCaptureManager.IsPaused)
                return false;

            return true;
        }

        private void OnEnable()
        {
            // Capture starts 100 ms after the component is enabled, through the async StartAll.
            StartAll(100);
        }

        private void OnDisable()
        {
            StopAll(); ;
        }

        void OnDestroy()
        {
            StopAll();
        }

        /// <summary>
        /// Set by StopAll and checked, together with the token, by the capture callbacks and the
        /// checker loop, so no further frames are queued or uploaded after stopping.
        /// </summary>
        bool stop = false;
        private CancellationTokenSource cancellationTokenSource_global;

        /// <summary>
        /// Short-circuits on stop; otherwise it reads the token source that StartAll creates.
        /// </summary>
        private bool stoppedOrCancelled()
        {
            return stop || cancellationTokenSource_global.IsCancellationRequested;
        }

        private void StopAllAsync()
        {
            if (cancellationTokenSource_global != null && !cancellationTokenSource_global.IsCancellationRequested)
            {
                cancellationTokenSource_global.Cancel();
            }
        }



        /// <summary>
        /// Number of monitors found by StartAll; GetFrame ignores monitor indices at or above it.
        /// </summary>
        public int MonitorCount = 0;


        Monitor[] Monitors;

        [SerializeField]
        private FMMonitor[] fmmonitors;

        Monitor[] GetMonitors()
        {
            return MonitorCaptureConfiguration.GetMonitors();
        }

        /// <summary>
        /// A monitor counts as usable only when both sides exceed 8 pixels, e.g. 1920×1080 is
        /// usable and 8×600 is not. An index past the end of the list returns false.
        /// </summary>
        public bool AvailableMonitor(int inputIndex)
        {
            if (inputIndex >= Monitors.Length)
            {
                return false;
            }

            if (Monitors[inputIndex].Width > 8 && Monitors[inputIndex].Height > 8)
            {
                return true;
            }

            return false;
        }

        public FMMonitor[] FMMonitors { get { return fmmonitors; } }

        /// <summary>
        /// Returns the first monitor, so StartAll must have built fmmonitors first.
        /// </summary>
        public FMMonitor MainMonitor { get { return fmmonitors[0]; } }

        /// <summary>
        /// Queue of copied cursor images, kept apart from each FMMonitor's frame queue.
        /// </summary>
        ConcurrentQueue<FMDesktopFrame> appendQueueFrameDataArray = new ConcurrentQueue<FMDesktopFrame>();
        int textureCursor_current = 0;


        int textureCursor_last = 0;




        MonitorCaptureConfiguration captureConfig;
        /// <summary>
        /// Same drop-oldest rule as FMMonitor.EnqueueFrameDataArray: when more than two images are
        /// waiting, the oldest one's bytes are freed.
        /// </summary>
        public void EnqueueFrameDataArray(IntPtr ptr, int length)
        {
            if (appendQueueFrameDataArray.Count > 2)
            {
                if (appendQueueFrameDataArray.TryDequeue(out FMDesktopFrame oldest))
                {
                    if (oldest.RGBPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(oldest.RGBPtr);
                    }
                }
            }
            FMDesktopFrame frame = new FMDesktopFrame();
            frame.RGBPtr = FMCoreTools.CopyToIntPtr(ptr, length);
            frame.RGBLength = length;
            appendQueueFrameDataArray.Enqueue(frame);
        }

        /// <summary>
        /// Returns the newest cursor image and frees the older ones; an empty queue gives a frame
        /// whose RGBPtr is IntPtr.Zero.
        /// </summary>
        public FMDesktopFrame DequeueLatestFrameData()
        {
            FMDesktopFrame result = new FMDesktopFrame();
            result.RGBPtr = IntPtr.Zero;
            result.RGBLength = 0;

            while (appendQueueFrameDataArray.TryDequeue(out FMDesktopFrame frame))
            {

                if (result.RGBPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(result.RGBPtr);
                }
                result = frame;
            }
            return result;
        }


        MousePoint cursorPoint = new MousePoint();
        public MousePoint CursorPoint { get { return cursorPoint; } }
        public int CursorWidth = 1;
        public int CursorHeight = 1;
        
        /// <summary>
        /// -1 until a cursor texture has been uploaded; GetTextureCursorReady would index out of
        /// range before that.
        /// </summary>
        int textureCursor_ready = -1;

        public bool GetCursorTextureReady()
        {
            return textureCursor_ready >= 0;
        }
        


        /// <summary>
        /// Capture callback for a monitor frame. It refreshes that FMMonitor's scaling, offset and
        /// size on every call, but copies pixels only while the monitor's request count is
        /// positive.
        /// </summary>
        private void GetFrame(Image img, Monitor monitor)
        {
            int index = monitor.Index;
            if (index >= MonitorCount)
            {
                return;
            }
            fmmonitors[index].Scaling = monitor.Scaling;

            FMMonitors[index].MonitorOffsetX = monitor.OffsetX;
            FMMonitors[index].MonitorOffsetY = monitor.OffsetY;

            fmmonitors[index].FrameWidth = img.Bounds.right - img.Bounds.left;
            fmmonitors[index].FrameHeight = img.Bounds.bottom - img.Bounds.top;
            // Bytes per pixel including row padding, e.g. BytesToNextRow 7680 over width 1920
            // gives 4; integer division drops any remainder.
            fmmonitors[index].FrameStride = img.BytesToNextRow / fmmonitors[index].FrameWidth;


            if (fmmonitors[index].GetRequestUpdateCount() > 0)
            {
                // The decrement happens before the copy, so a request of 2 queues at most two
                // frames.
                fmmonitors[index].DecreaseRequestUpdateCount();

                // Length of the copy, e.g. 1920 × 1080 × 4 = 8294400 bytes.
                int byteLength = fmmonitors[index].FrameWidth * fmmonitors[index].FrameHeight * fmmonitors[index].FrameStride;

                if(!stoppedOrCancelled())
                    fmmonitors[index].EnqueueFrameDataArray(img.Data, byteLength);
            }

        }
        /// <summary>
        /// Capture callback for the cursor. Unless capture is stopping, it records the position,
        /// and when an image is supplied it copies it assuming 4 bytes per pixel.
        /// </summary>
        private void GetCursor(Image img, MousePoint point)
        {
            if (stoppedOrCancelled())
            {
                return;
            }
            cursorPoint = point;

            if (img != null)
            {
                CursorWidth = img.Bounds.right - img.Bounds.left;
                CursorHeight = img.Bounds.bottom - img.Bounds.top;

                if (!stoppedOrCancelled())
                    EnqueueFrameDataArray(img.Data, CursorWidth * CursorHeight * 4);
            }
        }

        #endregion


        public UnityEngine.Texture2D GetTextureCursor()
        {
            return textureCursorArray[textureCursor_current];
        }

        public UnityEngine.Texture2D GetTextureCursorReady()
        {
            return textureCursorArray[textureCursor_ready];
        }

        public UnityEngine.Texture2D GetTextureCursorBuffered()
        {
            return textureCursorArray[textureCursor_last];
        }


        /// <summary>
        /// Three-slot ring: current 2 wraps to 0 and last becomes 2.
        /// </summary>
        void updateTextureCursor()
        {
            textureCursor_last = textureCursor_current;

            textureCursor_current++;
            if (textureCursor_current >= textureCursorArray.Length)
                textureCursor_current = 0;
        }
        UnityEngine.Texture2D textureCursor
        {
            get { return textureCursorArray[textureCursor_current]; }
        }

        /// <summary>
        /// Frees the waiting cursor images and destroys each cursor texture, leaving null slots.
        /// </summary>
        public void DestroyTextureCursors()
        {
            for (int index = 0; index < textureCursorArray.Length; index++)
            {
                while (appendQueueFrameDataArray.TryDequeue(out FMDesktopFrame frame))
                {
                    frame.Dispose();   
                }

                if (textureCursorArray[index] != null)
                {
                    MonoBehaviour.DestroyImmediate(textureCursorArray[index]);
                    textureCursorArray[index] = null;
                }
            }

            System.GC.Collect();
        }

        #region Variables for Desktop

        /// <summary>
        /// Three cursor texture slots, rotated by updateTextureCursor.
        /// </summary>
        UnityEngine.Texture2D[] textureCursorArray = new UnityEngine.Texture2D[3];


        #endregion

        /// <summary>
        /// The single loop that does all texture uploads. Each pass uploads the newest cursor image
        /// first, then runs each monitor's UpdateFrameTask in index order, then waits 1 ms. It ends
        /// once stop is set or the token is cancelled, and it is started by StartAll without being
        /// awaited.
        /// </summary>
        private async void CursorCheckerAsync()
        {
            while (true)
            {

                if (stoppedOrCancelled())
                {
                    break;
                }

                if (!stoppedOrCancelled() && appendQueueFrameDataArray.Count > 0)
                {

                    FMDesktopFrame frame = DequeueLatestFrameData();

                    try
                    {
                        if (frame != null && frame.RGBPtr != IntPtr.Zero)
                        {
                            frame.RGBNativeArray = EvnoTro.FMCoreTools.ConvertToNativeArray(frame.RGBPtr, frame.RGBLength, Allocator.TempJob);
                            
                            updateTextureCursor();

                            FMDesktopCore.CheckTextureResolution(ref textureCursorArray[textureCursor_current], CursorWidth, CursorHeight);
                            textureCursor.LoadRawTextureData<byte>(frame.RGBNativeArray);
                            textureCursor.Apply(false);

                            textureCursor_ready = textureCursor_current;
                        }
                    }
                    catch
                    {
                        // Same recovery as FMMonitor.UpdateFrameTask: clear the ready mark if it
                        // pointed at this slot, and destroy the slot's texture so it is recreated.
                        if (textureCursor_ready == textureCursor_current)
                        {
                            textureCursor_ready = -1;
                        }

                        if (textureCursorArray[textureCursor_current] != null)
                        {
                            Destroy(textureCursorArray[textureCursor_current]);
                            textureCursorArray[textureCursor_current] = null;
                        }
                    }
                    finally
                    {
                        if (frame != null)
                            frame.Dispose();
                    }
                }

                if (!stoppedOrCancelled())
                {
                    for (int index = 0; index < MonitorCount; ++index)
                    {
                         // Monitors are awaited one at a time; because UpdateFrameTask returns a
                         // completed task, the loop continues at once.
                         await fmmonitors[index].UpdateFrameTask();
                    }
                }
                await FMCoreTools.AsyncTask.Delay(1);
            }
        }

        #region Properties for Desktop


        [SerializeField]
        private int captureIntervalMS = 10;
        /// <summary>
        /// Values below 1 become 1. This only stores the value; StartAll is where it is handed to
        /// the capture manager as both the frame interval and the mouse interval.
        /// </summary>
        public void SetCaptureIntervalMS(int inputValue)
        {
            if (inputValue == captureIntervalMS)
                return;

            captureIntervalMS = inputValue;
            if (captureIntervalMS < 1)
                captureIntervalMS = 1;
        }

        #endregion



        #region Methods For Desktop

        /// <summary>
        /// Waits delayMS, then builds one FMMonitor per detected monitor, registers the frame and
        /// cursor callbacks, unpauses the capture manager and starts the checker loop. With no
        /// monitors it returns before any capture objects are made, though the token source already
        /// exists.
        /// </summary>
        private async void StartAll(int delayMS)
        {
            await FMCoreTools.AsyncTask.Delay(delayMS);
            // Disabled or destroyed during the delay.
            if (stop) return;

            cancellationTokenSource_global = new CancellationTokenSource();
            Monitors = GetMonitors();
            MonitorCount = Monitors.Length;
            if (MonitorCount <= 0)
            {
                return;
            }

            // Replaces any fmmonitors set in the Inspector with fresh objects, one per monitor.
            fmmonitors = new FMMonitor[MonitorCount];
            for (int index = 0; index < fmmonitors.Length; ++index)
            {
                fmmonitors[index] = new FMMonitor();
            }

            if (captureConfig == null)
            {
                // The configuration is created once, with GetMonitors as its monitor source, and
                // reused on later starts.
                captureConfig = new MonitorCaptureConfiguration(GetMonitors);
            }

            captureConfig.OnNewFrame((Image image, Monitor monitor) =>
            {
                GetFrame(image, monitor);
            });
            captureConfig.OnMouseChanged((Image image, MousePoint point) =>
            {
                GetCursor(image, point);
            });

            screenCaptureManager = new ScreenCaptureManager(captureConfig);

            if (screenCaptureManager.IsPaused)
            {
                screenCaptureManager.IsPaused = false;
            }

            screenCaptureManager.SetFrameChangeInterval(captureIntervalMS);
            screenCaptureManager.SetMouseChangeInterval(captureIntervalMS);

            CursorCheckerAsync();

        }

        /// <summary>
        /// Order matters here. The stop flag and cancellation come first, so the callbacks and the
        /// checker loop stop producing work. Capture is then paused and disposed, and only after
        /// that are the queued data and textures freed.
        /// </summary>
        private void StopAll()
        {
            stop = true;

            StopAllAsync();

            if (screenCaptureManager != null && !screenCaptureManager.IsPaused)
            {
                screenCaptureManager.IsPaused = true;
            }
            screenCaptureManager?.Dispose();
            screenCaptureManager = null;


            // Clears the singleton only when it refers to this component.
            if (instance == this)
            {
                instance = null;
            }


            Destroy(this);
            DestroyTextureCursors();

            if (fmmonitors != null)
            {
                for (int i = 0; i < fmmonitors.Length; i++)
                {
                    fmmonitors[i].DestroyTextureFrames();
                }
            }

            System.GC.Collect();
        }
        #endregion

    }
}
