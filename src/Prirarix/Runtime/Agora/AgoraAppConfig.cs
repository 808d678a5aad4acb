/*
 * Holds serialized Agora settings in a project asset. The app id and certificate are read-only and
 * are used by AgoraManager to initialize the engine and build tokens. The channel name can also be
 * set at runtime.
 */
using UnityEngine;

namespace Prirarix.Runtime.Agora
{
    [CreateAssetMenu(fileName = "AgoraAppConfig", menuName = "Prirarix/Configs/AgoraAppConfig")]
    public class AgoraAppConfig : ScriptableObject
    {
        public string AppId => _appId;
        public string AppCertificate => _appCertificate;

        public string ChannelName { get => _channelName; set => _channelName = value; }

        [SerializeField]
        private string _appId;
        [SerializeField]
        private string _appCertificate;
        [SerializeField]
        private string _channelName;
    }
}
