using Prirarix.Runtime.AvatarCreator;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.EntryPoints
{
    /// <summary>
    /// Holds no state, and its constructor does nothing.
    /// </summary>
    public class AvatarCreatorSceneEntryPoint
    {
        public AvatarCreatorSceneEntryPoint()
        {
            
        }
    }
}
