/*
 * Declares a public class in the avatar creator namespace, with no fields or methods.
 */
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.UI;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace Prirarix.Runtime.AvatarCreator
{
    public class ProfileManager
    {
        
    }
}
