/*
 * Wraps a tooltip GameObject, exposing its transform cast to RectTransform and a setter for its
 * active state.
 */
using UnityEngine;

namespace Prirarix.Runtime.UI
{
    public class Tooltip : MonoBehaviour
    {
        public RectTransform RectTransform => (RectTransform)transform;

        public void SetActive(bool isActive)
        {
            gameObject.SetActive(isActive);
        }
    }
}
