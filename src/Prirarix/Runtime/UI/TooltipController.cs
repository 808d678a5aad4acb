/*
 * Shows the tooltip half a second after the pointer enters this element and hides it half a second
 * after the pointer leaves. The hide waits while the mouse is still over the tooltip itself. Each
 * pointer event hands the stored coroutine handle to KillCoroutine before starting and storing a
 * new one, so only the latest show or hide is tracked.
 */
using Atils.Runtime.Extensions;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Prirarix.Runtime.UI
{
    public class TooltipController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private Tooltip tooltip;

        private Coroutine _coroutine;

        private void Awake()
        {
            // Hidden on Awake so it appears only after a hover.
            tooltip.SetActive(false);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            this.KillCoroutine(ref _coroutine);
            _coroutine = StartCoroutine(WaitAndShowCoroutine());
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            this.KillCoroutine(ref _coroutine);
            _coroutine = StartCoroutine(WaitAndHideCoroutine());
        }

        private void ShowTooltip()
        {
            tooltip.SetActive(true);
        }

        private void HideTooltip()
        {
            tooltip.SetActive(false);
        }

        private IEnumerator WaitAndShowCoroutine()
        {
            yield return new WaitForSeconds(0.5f);

            ShowTooltip();
        }

        private IEnumerator WaitAndHideCoroutine()
        {
            yield return new WaitForSeconds(0.5f);

            // Rechecks every frame, so moving from this element onto the tooltip keeps it open
            // until the mouse leaves the tooltip's rectangle.
            while (RectTransformUtility.RectangleContainsScreenPoint(tooltip.RectTransform, Input.mousePosition))
            {
                yield return null;
            }

            HideTooltip();
        }
    }
}
