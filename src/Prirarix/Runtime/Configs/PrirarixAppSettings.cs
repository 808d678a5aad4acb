/*
 * Stores app and multiplayer version settings in a ScriptableObject and derives a static room name
 * of the form Prirarix_region_multiplayerVersion. Whenever the asset is enabled, awakened or
 * edited, UpdateSettings strips spaces from the region, rebuilds RoomName and copies it into the
 * Agora config's channel name. Because RoomName is static, every reader sees the value from
 * whichever instance updated last.
 */
using Prirarix.Runtime.Agora;
using System;
using UnityEngine;

namespace Prirarix.Runtime.Configs
{
    [CreateAssetMenu(fileName = "PrirarixAppSettings", menuName = "Prirarix/Configs/PrirarixAppSettings", order = 0)]
    public class PrirarixAppSettings : ScriptableObject
    {
        /// <summary>
        /// Optional; when left unset the room name is still built but no channel name is written
        /// anywhere.
        /// </summary>
        [Header("References")]
        [SerializeField] private AgoraAppConfig _agoraAppConfig;
        
        [Header("App settings")]
        [SerializeField, Tooltip("Affects only the version of the application and does not affect the connection to multiplayer")] 
        private string _appVersion = "0.0.1";
        [SerializeField, Tooltip("Affects only the version of the application and does not affect the connection to multiplayer")] 
        private int _appBuildNumber = 1;
        
        [Header("Multiplayer settings")]
        [SerializeField, Tooltip("Affects the connection to multiplayer. This version must match the same version of other projects related to this")] 
        private string _multiplayerVersion = "0.0.1";
        [SerializeField, Tooltip("See available regions here: https://doc.photonengine.com/pun/current/connection-and-authentication/regions#:~:text=List%20of-,available%20regions,-and%20tokens%3A")] 
        private string _region = String.Empty;
        
        [Header("Editor environment settings")]
        private const string USE_DEVELOPMENT_ENVIRONMENT_IN_EDITOR  = nameof(USE_DEVELOPMENT_ENVIRONMENT_IN_EDITOR);
        private const string CONFIG_DEVELOPER_APPLICATION_SIGNATURE = nameof(CONFIG_DEVELOPER_APPLICATION_SIGNATURE);
        private const string CONFIG_DEVELOPER_INSTALLER_SIGNATURE   = nameof(CONFIG_DEVELOPER_INSTALLER_SIGNATURE);

        private const string APP_NAME = "Prirarix";
        
        public string MultiplayerVersion => _multiplayerVersion;
        /// <summary>
        /// Static, so it can be read without the asset; it stays empty until some instance runs
        /// UpdateSettings.
        /// </summary>
        public static string RoomName { get; private set; } = string.Empty;
        /// <summary>
        /// For example, "Prirarix_eu_0.0.1" becomes "Prirarix_eu_0_0_1".
        /// </summary>
        public static string RoomNameWithoutDots => RoomName?.Replace(".", "_") ?? string.Empty;
        
        /// <summary>
        /// Display string only, e.g. version 0.0.1, build 1, multiplayer 0.0.1 and region eu give
        /// "v0.0.1 (1) m0.0.1 eu"; a blank region leaves a trailing space.
        /// </summary>
        public string AppVersionFull => $"v{_appVersion} ({_appBuildNumber}) m{_multiplayerVersion} {_region}";
        
        private void OnEnable()
        {
            UpdateSettings();
        }

        private void Awake()
        {
            UpdateSettings();
        }

        private void OnValidate()
        {
            UpdateSettings();
        }

        /// <summary>
        /// Order matters: the region is cleaned before the room name is built from it, and the room
        /// name is built before it is copied to the Agora config.
        /// </summary>
        private void UpdateSettings()
        {
            CheckAndFixRegion();
            UpdateRoomName();
            UpdateBundleVersion();
            UpdateAgoraAppConfig();
        }
        
        private void CheckAndFixRegion()
        {
            // Only space characters are removed, so "e u" becomes "eu"; tabs and other whitespace
            // stay.
            if (_region.Contains(" "))
            {
                _region = _region.Replace(" ", string.Empty);
            }
        }
        
        private void UpdateRoomName()
        {
            RoomName = GenerateRoomName();
        }

        private void UpdateBundleVersion()
        {
        }

        private void UpdateAgoraAppConfig()
        {
            if(_agoraAppConfig != null)
                _agoraAppConfig.ChannelName = RoomName;
        }
        
        private string GenerateRoomName()
        {
            // A blank region becomes "all", giving for example "Prirarix_all_0.0.1". Only the
            // multiplayer version enters the name, so different app versions share rooms.
            string region = string.IsNullOrEmpty(_region) || string.IsNullOrWhiteSpace(_region) ? "all" : _region;

            return $"{APP_NAME}_{region}_{_multiplayerVersion}";
        }
    }
}
