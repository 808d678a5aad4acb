/*
 * ScriptableObject asset holding one avatar key. When the asset changes in the editor, OnValidate
 * logs an error if the key is longer than UserDataLimits.AVATAR_KEY_LENGTH_MAX, but the value
 * itself is kept unchanged.
 */
using Prirarix.Runtime.FirebaseCore;
using UnityEngine;

namespace Prirarix.Runtime.Configs
{
    [CreateAssetMenu(fileName = "AvatarConfig", menuName = "Prirarix/Configs/AvatarConfig")]
    public class AvatarConfig : ScriptableObject
    {
        [SerializeField] private string _key;
        
        public string Key => _key;

        private void OnValidate()
        {
            if (_key.Length > UserDataLimits.AVATAR_KEY_LENGTH_MAX)
            {
                Debug.LogError($"Avatar key string length should not be greater than {UserDataLimits.AVATAR_KEY_LENGTH_MAX}");
            }
        }
    }
}
