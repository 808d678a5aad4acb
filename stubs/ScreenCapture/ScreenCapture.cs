// Stands in for the screen-capture library that FMDesktopManager uses: a plain stand-in of the
// screens device. Its monitors are the stand-in screens (PRIRARIX_SCREENS, a comma-separated list of
// names, default "Screen 1,Screen 2", side by side, each PRIRARIX_SCREEN_SIZE, default 1920x1080);
// their frames (BGRA, a gradient with a bar that moves every frame) and the cursor image arrive on a
// worker thread at the set intervals while not paused.
using System;
using System.Diagnostics;
using System.Threading;

namespace EvnoTro.FMDesktop
{
    public class Monitor
    {
        public int Index { get; internal set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public int OffsetX { get; internal set; }
        public int OffsetY { get; internal set; }
        public float Scaling { get; internal set; } = 1f;
    }

    public struct ImageBounds
    {
        public int left, top, right, bottom;
    }

    /// <summary>
    /// A BGRA picture whose Data is valid only during the callback that receives it.
    /// </summary>
    public class Image
    {
        public ImageBounds Bounds;
        public int BytesToNextRow;
        public IntPtr Data;
    }

    public class MousePoint
    {
    }

    public class MonitorCaptureConfiguration
    {
        internal readonly Func<Monitor[]> _getMonitors;
        internal Action<Image, Monitor> _onNewFrame;
        internal Action<Image, MousePoint> _onMouseChanged;

        public MonitorCaptureConfiguration(Func<Monitor[]> getMonitors)
        {
            _getMonitors = getMonitors;
        }

        public static Monitor[] GetMonitors()
        {
            string[] names = (Environment.GetEnvironmentVariable("PRIRARIX_SCREENS") ?? "Screen 1,Screen 2").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] size = (Environment.GetEnvironmentVariable("PRIRARIX_SCREEN_SIZE") ?? "1920x1080").Split('x');
            Monitor[] monitors = new Monitor[names.Length];
            for (int i = 0; i < monitors.Length; i++)
            {
                monitors[i] = new Monitor { Index = i, Width = int.Parse(size[0]), Height = int.Parse(size[1]) };
                monitors[i].OffsetX = i * monitors[i].Width;
            }
            return monitors;
        }

        public void OnNewFrame(Action<Image, Monitor> callback)
        {
            _onNewFrame = callback;
        }

        public void OnMouseChanged(Action<Image, MousePoint> callback)
        {
            _onMouseChanged = callback;
        }
    }

    public class ScreenCaptureManager : IDisposable
    {
        private const int BarWidth = 16, CursorSize = 32;
        private readonly MonitorCaptureConfiguration _config;
        private readonly Thread _thread;
        private volatile bool _disposed;
        private volatile int _frameInterval = 100, _mouseInterval = 100;
        private byte[][] _backgrounds = new byte[0][], _frames = new byte[0][];
        private readonly byte[] _cursor = new byte[CursorSize * CursorSize * 4];
        private int _frameCount;

        public bool IsPaused { get; set; }

        public ScreenCaptureManager(MonitorCaptureConfiguration config)
        {
            _config = config;
            // An arrow: white with a black edge, transparent around it.
            for (int y = 0; y < 20; y++)
            {
                for (int x = 0; x <= y / 2; x++)
                {
                    byte shade = (byte)(x == 0 || x == y / 2 || y == 19 ? 0 : 255);
                    int i = (y * CursorSize + x) * 4;
                    _cursor[i] = _cursor[i + 1] = _cursor[i + 2] = shade;
                    _cursor[i + 3] = 255;
                }
            }
            _thread = new Thread(Run) { IsBackground = true, Name = "ScreenCapture" };
            _thread.Start();
        }

        public void SetFrameChangeInterval(int milliseconds)
        {
            _frameInterval = milliseconds;
        }

        public void SetMouseChangeInterval(int milliseconds)
        {
            _mouseInterval = milliseconds;
        }

        public void Dispose()
        {
            _disposed = true;
            if (Thread.CurrentThread != _thread) _thread.Join();
        }

        private unsafe void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            long nextFrame = 0, nextMouse = 0;
            while (!_disposed)
            {
                long now = clock.ElapsedMilliseconds;
                if (!IsPaused && now >= nextFrame && _config._onNewFrame != null)
                {
                    nextFrame = now + _frameInterval;
                    Monitor[] monitors = _config._getMonitors();
                    for (int m = 0; m < monitors.Length && !_disposed; m++)
                    {
                        byte[] frame = Paint(monitors[m]);
                        fixed (byte* data = frame)
                        {
                            _config._onNewFrame(new Image { Bounds = new ImageBounds { right = monitors[m].Width, bottom = monitors[m].Height }, BytesToNextRow = monitors[m].Width * 4, Data = (IntPtr)data }, monitors[m]);
                        }
                    }
                    _frameCount++;
                }
                if (!IsPaused && now >= nextMouse && _config._onMouseChanged != null)
                {
                    nextMouse = now + _mouseInterval;
                    fixed (byte* data = _cursor)
                    {
                        _config._onMouseChanged(new Image { Bounds = new ImageBounds { right = CursorSize, bottom = CursorSize }, BytesToNextRow = CursorSize * 4, Data = (IntPtr)data }, new MousePoint());
                    }
                }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// The monitor's frame for this frame count: its gradient, with a light bar at a new place.
        /// </summary>
        private byte[] Paint(Monitor monitor)
        {
            int w = monitor.Width, h = monitor.Height, m = monitor.Index, row = w * 4;
            if (m >= _frames.Length)
            {
                Array.Resize(ref _backgrounds, m + 1);
                Array.Resize(ref _frames, m + 1);
            }
            if (_backgrounds[m] == null || _backgrounds[m].Length != row * h)
            {
                byte[] background = new byte[row * h];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int i = y * row + x * 4;
                        background[i] = (byte)(x * 255 / w);
                        background[i + 1] = (byte)(y * 255 / h);
                        background[i + 2] = (byte)(m * 97);
                        background[i + 3] = 255;
                    }
                }
                _backgrounds[m] = background;
                _frames[m] = (byte[])background.Clone();
            }
            byte[] frame = _frames[m];
            int oldX = (_frameCount - 1) * 8 % w, newX = _frameCount * 8 % w, band = Math.Min(BarWidth, w) * 4;
            for (int y = 0; y < h; y++)
            {
                if (_frameCount > 0) Buffer.BlockCopy(_backgrounds[m], y * row + oldX * 4, frame, y * row + oldX * 4, Math.Min(band, row - oldX * 4));
                for (int i = y * row + newX * 4, end = Math.Min(i + band, (y + 1) * row); i < end; i++) frame[i] = 230;
            }
            return frame;
        }
    }
}
