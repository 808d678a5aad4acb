/*
 * Watches the RawImage's texture every frame and raises OnImageChangedEvent with the image and the
 * fitter's aspect ratio. It fires when the texture object is replaced, when its size changes, or
 * when its update count advances. On a size change it first sets the AspectRatioFitter to width
 * divided by height, so the layout follows the texture.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Prirarix.Runtime.ScreenDisplay
{
    public class RawImageFitter : MonoBehaviour
    {
        [SerializeField] private RawImage _rawImage;
        [SerializeField] private AspectRatioFitter _aspectRatioFitter;

        /// <summary>
        /// Last-seen texture, size and update count, compared with the live texture every frame to
        /// detect changes.
        /// </summary>
        private Texture _previousTexture;
        private int _currentHeight;
        private int _currentWidth;
        private uint _currentTextureCount;

        public event Action<RawImage, float> OnImageChangedEvent;

        private float AspectRatio => _aspectRatioFitter.aspectRatio;
        public RawImage RawImage => _rawImage;

        private IEnumerator Start()
        {
            yield return new WaitForSeconds(2f);
        }

        private void Update()
        {
            if (_previousTexture != null)
            {
                if (_previousTexture.height != _currentHeight || _previousTexture.width != _currentWidth)
                {
                    _currentWidth = _previousTexture.width;
                    _currentHeight = _previousTexture.height;

                    // The float cast avoids integer division. For example, 1920 by 1080 gives
                    // about 1.78 instead of 1.
                    _aspectRatioFitter.aspectRatio = _currentWidth / (float)_currentHeight;

                    OnImageChangedEvent?.Invoke(_rawImage, AspectRatio);
                }

                // updateCount advances when the texture's contents change, so new frames raise the
                // event even when the size is unchanged.
                if (_currentTextureCount != _previousTexture.updateCount)
                {
                    _currentTextureCount = _previousTexture.updateCount;

                    OnImageChangedEvent?.Invoke(_rawImage, AspectRatio);
                }
            }

            // This runs after the size check, so the event for a newly assigned texture carries
            // the previous ratio. The next frame measures the new texture and fires again if its
            // size differs.
            if (_previousTexture != _rawImage.texture)
            {
                _previousTexture = _rawImage.texture;
                OnImageChangedEvent?.Invoke(_rawImage, AspectRatio);            
            }
        }
    }
}
