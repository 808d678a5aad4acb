using Prirarix.Runtime.Configs;
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.Network.AvatarManagement;
using ReadyPlayerMe;
using UnityEngine;
using Zenject;
using Prirarix.Runtime.Player;
using Photon.Pun;

namespace Prirarix.Runtime.AvatarCreator
{
    /// <summary>
    /// Empty class with no members.
    /// </summary>
    public class GameManager
    {
        
    }
}
