// Stands in for the SDK's VideoSurface component: while the engine captures a stand-in screen,
// each frame it draws that screen's picture (a gradient tinted by the source, with a bar that
// moves from frame to frame) into the RawImage on its object.
using UnityEngine;
using UnityEngine.UI;

namespace Agora.Rtc
{
    public class VideoSurface : MonoBehaviour
    {
        private const int BAR_WIDTH = 16;

        private Texture2D _texture;
        private byte[] _pixels;
        private ScreenCaptureSourceInfo _source;
        private int _bar = -1;
        private int _frame;

        /// <summary>
        /// Only the local screen capture is ever shown here.
        /// </summary>
        public void SetForUser(uint uid, string channelId, VIDEO_SOURCE_TYPE sourceType)
        {
        }

        private void Update()
        {
            ScreenCaptureSourceInfo source = RtcEngine.Captured;
            if (source == null)
                return;

            Resolution size = Screen.currentResolution;
            if (source != _source || _texture.width != size.width || _texture.height != size.height)
            {
                _source = source;
                _texture = new Texture2D(size.width, size.height, TextureFormat.BGRA32, false) { name = source.sourceName };
                _pixels = new byte[size.width * size.height * 4];
                Paint(0, size.width, false);
                _bar = -1;
            }

            if (_bar >= 0)
                Paint(_bar, BAR_WIDTH, false);
            _bar = ++_frame * 8 % (size.width - BAR_WIDTH);
            Paint(_bar, BAR_WIDTH, true);

            _texture.LoadRawTextureData(_pixels);
            _texture.Apply();
            GetComponent<RawImage>().texture = _texture;
        }

        /// <summary>
        /// Fills count columns from x with the gradient, or with white for the bar.
        /// </summary>
        private void Paint(int x, int count, bool isBar)
        {
            int width = _texture.width;
            int height = _texture.height;
            for (int row = 0; row < height; row++)
            {
                for (int column = x; column < x + count; column++)
                {
                    int i = (row * width + column) * 4;
                    _pixels[i] = isBar ? (byte)255 : (byte)(_source.sourceId * 80);
                    _pixels[i + 1] = isBar ? (byte)255 : (byte)(row * 255 / height);
                    _pixels[i + 2] = isBar ? (byte)255 : (byte)(column * 255 / width);
                    _pixels[i + 3] = 255;
                }
            }
        }
    }
}
