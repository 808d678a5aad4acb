/*
 * Shows connection, screen sharing and audio sharing status as colored TextMeshPro rich text. All
 * three lines refresh at Start and whenever MultiplayerConnection or AgoraManager raises a state
 * event. Each refresh reads IsConnected, CanShareVideo and CanShareAudio directly rather than the
 * event arguments, so any single event rewrites every line from the current state. Subscriptions
 * follow OnEnable and OnDisable, so changes made while the panel is disabled show up only after
 * the next event fires.
 */
using Prirarix.Runtime.Agora;
using Prirarix.Runtime.Network.Management;
using TMPro;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.UI
{
    public class SharingStatusPanel : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _connectionStateTextComponent;
        [SerializeField] private TextMeshProUGUI _sharingScreenStateTextComponent;
        [SerializeField] private TextMeshProUGUI _sharingAudioStateTextComponent;

        [Inject] private MultiplayerConnection _multiplayerConnection;
        [Inject] private AgoraManager _agoraManager;

        private void OnEnable()
        {
            _multiplayerConnection.OnConnectionStateChangedEvent += OnConnectionStateChanged;
            _agoraManager.OnShareVideoStateChangeCalledEvent += OnShareVideoStateChangedEvent;
            _agoraManager.OnShareAudioStateChangeCalledEvent += OnShareAudioStateChangedEvent;
        }

        private void OnDisable()
        {
            _multiplayerConnection.OnConnectionStateChangedEvent -= OnConnectionStateChanged;
            _agoraManager.OnShareVideoStateChangeCalledEvent -= OnShareVideoStateChangedEvent;
            _agoraManager.OnShareAudioStateChangeCalledEvent -= OnShareAudioStateChangedEvent;
        }

        private void Start()
        {
            // Start runs after the first OnEnable and sets the initial text before any event
            // arrives.
            UpdateStatuses();
        }

        private void OnConnectionStateChanged(bool isConnected)
        {
            // The bool argument is ignored, and UpdateStatuses rereads every flag.
            UpdateStatuses();
        }

        private void OnShareVideoStateChangedEvent(bool isSharing)
        {
            UpdateStatuses();
        }

        private void OnShareAudioStateChangedEvent(bool isSharing)
        {
            UpdateStatuses();
        }

        private void UpdateStatuses()
        {
            // The color tags are rendered by TextMeshPro rich text, giving green for active and
            // red for inactive.
            string state = _multiplayerConnection.IsConnected ? "<color=green>connected</color>" : "<color=red>disconnected</color>";
            _connectionStateTextComponent.text = "Connection: " + state;

            state = _agoraManager.CanShareVideo ? "<color=green>on</color>" : "<color=red>off</color>";
            _sharingScreenStateTextComponent.text = "Sharing screen: " + state;

            state = _agoraManager.CanShareAudio ? "<color=green>on</color>" : "<color=red>off</color>";
            _sharingAudioStateTextComponent.text = "Sharing audio: " + state;
        }
    }
}
