/*
 * Gives a dropdown's list a minimum height: in Start, if the object is named "Dropdown List" and
 * its RectTransform is shorter than _heightMin, its height is raised to _heightMin and its width
 * is kept.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Prirarix.Runtime.UI
{
    public class DropdownList : MonoBehaviour
    {
        [SerializeField] private float _heightMin = 200;

        private void Start()
        {
            if (name == "Dropdown List")
                SetupHeight();
        }

        private void OnDestroy()
        {
        }

        private void SetupHeight()
        {
            RectTransform dropdown = (RectTransform) transform;
            if (dropdown.sizeDelta.y < _heightMin)
                dropdown.sizeDelta = new Vector2(dropdown.sizeDelta.x, _heightMin);
        }
    }
}
