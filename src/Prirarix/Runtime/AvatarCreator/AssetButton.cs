/*
 * Drives one selectable asset tile. It forwards clicks to callers, tints the icon from a hex
 * colour and toggles the selected highlight. It also shows a loaded texture and hides the loading
 * indicator.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using UnityEngine.Events;

namespace Prirarix.Runtime.AvatarCreator
{
    public class AssetButton : MonoBehaviour
    {
        [SerializeField] private RawImage icon;
        [SerializeField] private GameObject selected;
        [SerializeField] private Button button;
        [SerializeField] private GameObject mask;
        [SerializeField] private GameObject loading;

        private RectTransform rawImageRectTransform;

        public void AddListener(Action action) => button.onClick.AddListener(new UnityAction(action));
        public void SetColor(string colorHex)
        {
            // The parse result is not checked, so the icon takes whatever colour the parse
            // produced.
            ColorUtility.TryParseHtmlString(colorHex, out Color color);
            icon.color = color;
        }

        public void SetIcon(Texture texture)
        {
            if (rawImageRectTransform == null)
            {
                rawImageRectTransform = icon.GetComponent<RectTransform>();
            }
            // The size is saved before the texture is assigned and written back afterwards, so the
            // icon keeps its laid-out size.
            var sizeDelta = rawImageRectTransform.sizeDelta;
            icon.texture = texture;
            icon.enabled = true;
            rawImageRectTransform.sizeDelta = sizeDelta;
            loading.SetActive(false);
        }
        public void SetSelect(bool isSelected)
        {
            selected.SetActive(isSelected);
        }
        private void EnableMask()
        {
            mask.GetComponent<Mask>().enabled = true;
            var image = mask.GetComponent<Image>();
            image.color = Color.white;
        }
    }
}
