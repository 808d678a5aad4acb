/*
 * Editor-created asset holding the popup entries. The indexer scans the list and returns the first
 * entry whose PopupType matches, so later duplicates are ignored and an unmatched type yields
 * null.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Prirarix.Runtime.Popups
{
    [CreateAssetMenu(fileName = "PopupsData", menuName = "Prirarix/Configs/PopupsData", order = 1)]
    public class PopupsData : ScriptableObject
    {
        [SerializeField] private List<PopupData> _popups;

        public PopupData this[PopupType type] 
        {
            get
            {
                return _popups.FirstOrDefault(data => data.PopupType == type);
            }
        }
    }
}
