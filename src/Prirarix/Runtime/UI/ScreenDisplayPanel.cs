/*
 * Shows the broadcaster's current image. On Open it copies the texture from AgoraRawImage, and
 * while enabled each OnImageChangedEvent swaps in the new texture. Only the texture reference is
 * copied, not the RawImage component.
 */
using Prirarix.Runtime.FMETP;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace Prirarix.Runtime.UI
{
    public class ScreenDisplayPanel : PanelUI
    {
        [SerializeField] private RawImage _rawImage;

        [Inject] private FmetpStreamBroadcaster _fmetpStreamBroadcaster;

        private void OnEnable()
        {
            _fmetpStreamBroadcaster.OnImageChangedEvent += SetTexture;
        }

        private void OnDisable()
        {
            _fmetpStreamBroadcaster.OnImageChangedEvent -= SetTexture;
        }

        public override void Open()
        {
            base.Open();
            SetTexture(_fmetpStreamBroadcaster.AgoraRawImage);
        }

        private void SetTexture(RawImage rawImage)
        {
            _rawImage.texture = rawImage.texture;
        }
    }
}
