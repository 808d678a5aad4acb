/*
 * Declares a public class in the avatar creator namespace with no members or behavior.
 */
using Prirarix.Runtime.Configs;
using Prirarix.Runtime.FirebaseCore;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.AvatarCreator
{
    public class GameManager
    {
        
    }
}
