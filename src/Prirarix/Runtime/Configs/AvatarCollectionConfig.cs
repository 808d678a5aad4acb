/*
 * Keeps a serialized list of avatar configs in a ScriptableObject asset. It hands them out three
 * ways: as a copied array, by key lookup, or as one random pick. The random pick logs an error and
 * returns false when the list is empty or the chosen entry's key is blank.
 */
using Atils.Runtime.Extensions;
using System;
using System.Linq;
using UnityEngine;

namespace Prirarix.Runtime.Configs
{
    [CreateAssetMenu(fileName = "AvatarCollectionConfig", menuName = "Prirarix/Configs/AvatarCollectionConfig")]
    public class AvatarCollectionConfig : ScriptableObject
    {
        [SerializeField] private AvatarConfig[] _avatarConfigs = Array.Empty<AvatarConfig>();
        
        public int AvatarConfigsCount => _avatarConfigs.Length;

        public bool TryGetAvatarConfigs(out AvatarConfig[] avatarConfigs)
        {
            // Clone gives the caller its own array, so changing its slots leaves the asset's list
            // alone; the AvatarConfig objects themselves are shared.
            avatarConfigs = (AvatarConfig[])_avatarConfigs.Clone();
            return true;
        }
        
        public bool TryGetAvatarConfig(string avatarKey, out AvatarConfig avatarConfig)
        {
            // Takes the first config whose Key equals avatarKey exactly, ordinal and
            // case-sensitive; with no match avatarConfig is null while the result is still true.
            avatarConfig = _avatarConfigs.FirstOrDefault(x => x.Key == avatarKey);
            return true;
        }

        public bool TryGetRandomAvatarConfig(out AvatarConfig avatarConfig)
        {
            avatarConfig = null;
            
            if (_avatarConfigs.Length == 0)
            {
                Debug.LogError("Default avatar configs list is empty");
                return false;
            }
            
            avatarConfig = _avatarConfigs.GetRandom();
            
            // A blank key on the picked entry fails the whole call instead of picking again.
            if (avatarConfig.Key.IsNullOrEmptyOrWhiteSpace())
            {
                avatarConfig = null;
                Debug.LogError("Selected default avatar key is invalid");
                return false;
            }
            
            return true;
        }
    }
}
