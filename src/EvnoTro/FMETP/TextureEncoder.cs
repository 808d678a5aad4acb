/*
 * Does all its work in Update, so it needs nothing but a StreamTexture assigned. It skips frames
 * whose texture and updateCount match the last one encoded. The render target and readback texture
 * are made once, on the first encode, and then reused.
 */
using UnityEngine;
using UnityEngine.Events;

namespace EvnoTro.FMETP
{
    /// <summary>
    /// Each time StreamTexture gets new content, scales it to Resolution, encodes it as an MJPEG
    /// frame (FMMediaFrameFormat.MJPEG: the plain JPEG bytes) and raises OnDataByteReadyEvent.
    /// </summary>
    public class TextureEncoder : MonoBehaviour
    {
        public Vector2 Resolution = new Vector2(1280, 720);
        public Texture StreamTexture;

        [SerializeField, Range(1, 100)]
        private int _quality = 40;

        public UnityEvent<byte[]> OnDataByteReadyEvent = new UnityEvent<byte[]>();

        private Texture _encodedTexture;
        private uint _encodedUpdateCount;
        private RenderTexture _renderTexture;
        private Texture2D _frame;

        private void Update()
        {
            // A new texture is encoded even if its updateCount matches the old one's, and the same
            // texture is encoded again whenever its content changes.
            if (StreamTexture == null || (StreamTexture == _encodedTexture && StreamTexture.updateCount == _encodedUpdateCount)) return;
            _encodedTexture = StreamTexture;
            _encodedUpdateCount = StreamTexture.updateCount;

            int width = (int)Resolution.x, height = (int)Resolution.y;
            if (_frame == null)
            {
                _renderTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                _frame = new Texture2D(width, height, TextureFormat.RGB24, false);
            }
            Graphics.Blit(StreamTexture, _renderTexture);
            // ReadPixels reads from RenderTexture.active, so that is pointed at the scaled copy
            // only for the read.
            RenderTexture.active = _renderTexture;
            _frame.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            RenderTexture.active = null;
            OnDataByteReadyEvent.Invoke(_frame.EncodeToJPG(_quality));
        }
    }
}
