/*
 * Serializable inspector entry in PopupsData that pairs a PopupType with a popup prefab, an icon
 * sprite and header text, each exposed through a read-only property.
 */
using System;
using UnityEngine;

namespace Prirarix.Runtime.Popups
{
    [Serializable]
    public class PopupData
    {
        [SerializeField] private Popup _popupPrefab;
        [SerializeField] private PopupType _popupType;
        [SerializeField] private Sprite _ico;
        [SerializeField] private string _header;

        public Popup PopupPrefab => _popupPrefab;
        public PopupType PopupType => _popupType;
        public Sprite Ico => _ico;
        public string Header => _header;
    }
}
