/*
 * Declares a public class in the avatar creator namespace that has no members.
 */
using Prirarix.Runtime.Configs;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace Prirarix.Runtime.AvatarCreator
{
    public class ReadyPlayerMeAuthService
    {
        
    }
}
