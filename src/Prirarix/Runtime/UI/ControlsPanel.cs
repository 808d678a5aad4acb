/*
 * Keeps a control panel in sync with panel navigation, multiplayer connection state, login state
 * and Agora share states, and turns its button and dropdown clicks into calls on those services.
 * Subscriptions are made in OnEnable and removed in OnDisable. Start first fills the screen and
 * output-audio dropdowns from Agora's device lists, then restores saved choices and mute flags
 * from PlayerPrefs; restoring fires the dropdown handlers, which start screen capture and loopback
 * recording. _isConnecting freezes the connect, disconnect and waiting buttons from the start of a
 * connect or disconnect until a state change or an interruption arrives.
 */
using Agora.Rtc;
using Atils.Runtime.Extensions;
using Prirarix.Runtime.Agora;
using Prirarix.Runtime.Configs;
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.Network.Management;
using Prirarix.Runtime.Popups;
using Prirarix.Runtime.Utils.Extensions;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Utils = Prirarix.Runtime.Utils;
using Zenject;
using TMPro;

namespace Prirarix.Runtime.UI
{
    public class ControlsPanel : MonoBehaviour
    {
        [Header("General")] 
        [SerializeField] private CanvasGroup _canvasGroup;
        
        [Header("Dropdowns")]
        [SerializeField] private TMP_Dropdown _screensDropdown;
        /// <summary>
        /// Not subscribed or filled anywhere in the active flow; only output devices drive audio
        /// sharing.
        /// </summary>
        [SerializeField] private TMP_Dropdown _inputAudioDevicesDropdown;
        /// <summary>
        /// Its option order matches _outputAudioDevices after filtering, so
        /// OnOutputAudioDeviceChanged can turn a dropdown index into a device.
        /// </summary>
        [SerializeField] private TMP_Dropdown _outputAudioDevicesDropdown;

        [Header("Panels Switch Buttons")]
        [SerializeField] private Button _profileSelectedButton;
        [SerializeField] private Button _profileUnSelectedButton;
        [SerializeField] private Button _screenSharingSelectedButton;
        [SerializeField] private Button _screenSharingUnSelectedButton;
        [SerializeField] private Button _fileSharingSelectedButton;
        [SerializeField] private Button _fileSharingUnSelectedButton;
        
        [Header("Buttons")]
        [SerializeField] private Button _logOutButton;
        
        [SerializeField] private Button _updatePanelButton;
        
        [SerializeField] private Button _connectButton;
        [SerializeField] private Button _disconnectButton;
        [SerializeField] private Button _waitingForRoomButton;

        /// <summary>
        /// Each mute/unmute group is toggled by SetActive so that exactly one button per group is
        /// visible for the current Agora share state.
        /// </summary>
        [SerializeField] private Button _muteVideoTransferButton;
        [SerializeField] private Button _unmuteVideoTransferButton;
        
        [SerializeField] private Button _muteAudioTransferButton;
        /// <summary>
        /// Shown instead of _muteAudioTransferButton when audio is shared but video is not. Both
        /// buttons call MuteAudioTransfer.
        /// </summary>
        [SerializeField] private Button _muteHalfAudioTransferButton;
        [SerializeField] private Button _unmuteAudioTransferButton;

        [Header("Progress")]
        [SerializeField] private GameObject _connectionProgressActivity;
        
        [Header("App version")] 
        [SerializeField] private PrirarixAppSettings _prirarixAppSettings;
        [SerializeField] private TextMeshProUGUI _appVersionTextComponent;
        
        [Inject] private MultiplayerConnection _multiplayerConnection;
        [Inject] private FirebaseAuthService _firebaseAuthService;
        [Inject] private AgoraManager _agoraManager;
        [Inject] private PanelsManager _panelsManager;
        [Inject] private PopupPanel _popupPanel;
        [Inject] private ProgressIndicatorCanvas _progressIndicatorCanvas;

        /// <summary>
        /// Holds only whole-screen sources, in dropdown order, so a dropdown index is a valid index
        /// here.
        /// </summary>
        private ScreenCaptureSourceInfo[] _screens;
        private DeviceInfo[] _inputAudioDevices;
        private DeviceInfo[] _outputAudioDevices;
        
        private bool _loopbackDeviceErrorShown;
        /// <summary>
        /// True from EnableLoadingActivity until UpdateVisualsFromConnectionState. While it is set,
        /// UpdateConnectionElementsStates returns at once, so user-data or logout events cannot
        /// bring back buttons that the progress indicator replaced.
        /// </summary>
        private bool _isConnecting;

        private void OnEnable()
        {
            _panelsManager.OnActivePanelChangedEvent += OnActivePanelChanged;
            
            _multiplayerConnection.OnConnectionProcessStartedEvent += EnableLoadingActivity;
            _multiplayerConnection.OnDisconnectionProcessStartedEvent += EnableLoadingActivity;
            _multiplayerConnection.OnConnectionStateChangedEvent += OnConnectionStateChanged;
            _multiplayerConnection.OnConnectionProcessInterruptedEvent += OnConnectionProcessInterrupted;

            _agoraManager.OnShareVideoStateChangeCalledEvent += OnShareVideoStateChangeCalled;
            _agoraManager.OnShareAudioStateChangeCalledEvent += OnShareAudioStateChangeCalled;
            
            _screensDropdown.onValueChanged.AddListener(OnScreenChanged);
            _outputAudioDevicesDropdown.onValueChanged.AddListener(OnOutputAudioDeviceChanged);

            _profileUnSelectedButton.onClick.AddListener(OnProfileUnSelectedButtonClicked);
            _screenSharingUnSelectedButton.onClick.AddListener(OnScreenSharingUnSelectedButtonClicked);
            _fileSharingUnSelectedButton.onClick.AddListener(OnFileSharingUnSelectedButtonClicked);
            
            _logOutButton.onClick.AddListener(LogOut);
            
            _updatePanelButton.onClick.AddListener(UpdatePanelElements);
            
            _connectButton.onClick.AddListener(Connect);
            _disconnectButton.onClick.AddListener(Disconnect);
            _waitingForRoomButton.onClick.AddListener(OnWaitingForRoomButtonClicked);

            _muteVideoTransferButton.onClick.AddListener(MuteVideoTransfer);
            _unmuteVideoTransferButton.onClick.AddListener(UnmuteVideoTransfer);

            _muteAudioTransferButton.onClick.AddListener(MuteAudioTransfer);
            _muteHalfAudioTransferButton.onClick.AddListener(MuteAudioTransfer);
            _unmuteAudioTransferButton.onClick.AddListener(UnmuteAudioTransfer);

            // These events are static, so they hold a reference to this instance until OnDisable
            // removes the handlers. Without that, a disabled or destroyed panel would still
            // receive them.
            UserDataChangeTracker.OnUserDataChangedEvent += OnUserDataChanged;
            FirebaseAuthService.OnUserLoggedOutEvent += OnUserLoggedOut;
        }

        private void OnDisable()
        {
            _panelsManager.OnActivePanelChangedEvent -= OnActivePanelChanged;
            
            _multiplayerConnection.OnConnectionProcessStartedEvent -= EnableLoadingActivity;
            _multiplayerConnection.OnDisconnectionProcessStartedEvent -= EnableLoadingActivity;
            _multiplayerConnection.OnConnectionStateChangedEvent -= OnConnectionStateChanged;
            _multiplayerConnection.OnConnectionProcessInterruptedEvent -= OnConnectionProcessInterrupted;
            
            _agoraManager.OnShareVideoStateChangeCalledEvent -= OnShareVideoStateChangeCalled;
            _agoraManager.OnShareAudioStateChangeCalledEvent -= OnShareAudioStateChangeCalled;
            
            _screensDropdown.onValueChanged.RemoveListener(OnScreenChanged);
            _outputAudioDevicesDropdown.onValueChanged.RemoveListener(OnOutputAudioDeviceChanged);
            
            _profileUnSelectedButton.onClick.RemoveListener(OnProfileUnSelectedButtonClicked);
            _screenSharingUnSelectedButton.onClick.RemoveListener(OnScreenSharingUnSelectedButtonClicked);
            _fileSharingUnSelectedButton.onClick.RemoveListener(OnFileSharingUnSelectedButtonClicked);
            
            _logOutButton.onClick.RemoveListener(LogOut);
            
            _updatePanelButton.onClick.RemoveListener(UpdatePanelElements);
            
            _connectButton.onClick.RemoveListener(Connect);
            _disconnectButton.onClick.RemoveListener(Disconnect);
            _waitingForRoomButton.onClick.RemoveListener(OnWaitingForRoomButtonClicked);
            
            _muteVideoTransferButton.onClick.RemoveListener(MuteVideoTransfer);
            _unmuteVideoTransferButton.onClick.RemoveListener(UnmuteVideoTransfer);

            _muteAudioTransferButton.onClick.RemoveListener(MuteAudioTransfer);
            _muteHalfAudioTransferButton.onClick.RemoveListener(MuteAudioTransfer);
            _unmuteAudioTransferButton.onClick.RemoveListener(UnmuteAudioTransfer);
            
            UserDataChangeTracker.OnUserDataChangedEvent -= OnUserDataChanged;
            FirebaseAuthService.OnUserLoggedOutEvent -= OnUserLoggedOut;
        }

        private void Awake()
        {
            _appVersionTextComponent.text = _prirarixAppSettings.AppVersionFull;
        }

        private void Start()
        {
            // Order matters: the dropdowns must be filled before LoadConfiguration searches their
            // options for saved names.
            UpdatePanelElements();
            LoadConfiguration();
        }

        private void OnActivePanelChanged(PanelUI activePanel)
        {
            UpdateControlButtonsVisuals();

            // The canvas group stays non-interactable on the sign-in, email login and register
            // panels, so navigation and sharing controls cannot be used before sign-in.
            if (activePanel is SignInPanel || activePanel is LoginEmailPasswordPanel || activePanel is RegisterEmailPasswordPanel)
                DisableInteraction();
            else
                EnableInteraction();
        }

        private void EnableInteraction()
        {
            _canvasGroup.interactable = true;
        }

        private void DisableInteraction()
        {
            _canvasGroup.interactable = false;
        }

        private void UpdatePanelElements()
        {
            // Blocks repeat clicks while device lists are queried and rebuilt. Everything below
            // runs synchronously, so the button is re-enabled before the method returns.
            _updatePanelButton.interactable = false;
            
            UpdateScreens();
            UpdateOutputAudioDevicesDropdown();
            UpdateControlButtonsVisuals();
            UpdateActiveStateForShareVideoButtons();
            UpdateActiveStateForShareAudioButtons();

            // Connection buttons are refreshed only when user data exists. Otherwise they keep
            // their current state.
            if (UserDataChangeTracker.TryGetUserData(out UserData userData))
            {
                UpdateConnectionElementsStates(_multiplayerConnection.IsConnected, userData.RoomName);
            }

            _updatePanelButton.interactable = true;
        }

        private void LoadConfiguration()
        {
            LoadScreensDropdownConfiguration();
            // Runs after the screen dropdown has fired, so capture has started before any saved
            // mute is applied.
            LoadSharingStatesConfiguration();
        }

        private void OnShareVideoStateChangeCalled(bool isSharing)
        {
            UpdateActiveStateForShareVideoButtons();
        }

        private void OnShareAudioStateChangeCalled(bool isSharing)
        {
            UpdateActiveStateForShareAudioButtons();
        }

        private void UpdateActiveStateForShareVideoButtons()
        {
            _muteVideoTransferButton.gameObject.SetActive(_agoraManager.HasSharingVideoState);
            _unmuteVideoTransferButton.gameObject.SetActive(!_agoraManager.HasSharingVideoState);
        }

        private void UpdateActiveStateForShareAudioButtons()
        {
            // Truth table: video on + audio on shows the full mute button; video off + audio on
            // shows the half mute button; audio off shows only unmute. Exactly one of the three is
            // active in each case.
            _muteAudioTransferButton.gameObject.SetActive(_agoraManager.HasSharingVideoState && _agoraManager.HasSharingAudioState);
            _muteHalfAudioTransferButton.gameObject.SetActive(!_agoraManager.HasSharingVideoState && _agoraManager.HasSharingAudioState);
            _unmuteAudioTransferButton.gameObject.SetActive(!_agoraManager.HasSharingAudioState);
        }

        private void LoadScreensDropdownConfiguration()
        {
            // An empty saved name, or a name no longer in the options, keeps the index
            // UpdateScreens left.
            string screenName = PlayerPrefs.GetString("sharingScreenDeviceName", String.Empty);
            
            if (!string.IsNullOrEmpty(screenName))
            {
                int optionIndex = _screensDropdown.options.FindIndex(x => x.text == screenName);
                
                if (optionIndex >= 0)
                    _screensDropdown.value = optionIndex;
            }
            
            // Setting value to the index it already has raises no event, so the handler is invoked
            // explicitly. This makes sure OnScreenChanged persists the choice and starts capture
            // on every start.
            _screensDropdown.onValueChanged.Invoke(_screensDropdown.value);
        }

        [Obsolete]
        private void LoadInputAudioDevicesDropdownConfiguration()
        {
            string audioDeviceName = PlayerPrefs.GetString("sharingAudioDeviceName", String.Empty);
            
            if (!string.IsNullOrEmpty(audioDeviceName))
            {
                int optionIndex = _inputAudioDevicesDropdown.options.FindIndex(x => x.text == audioDeviceName);

                if (optionIndex >= 0)
                {
                    Utils.LogSystem.Log("Selecting " + audioDeviceName);
                    _inputAudioDevicesDropdown.value = optionIndex;
                    
                    _inputAudioDevicesDropdown.onValueChanged.Invoke(_inputAudioDevicesDropdown.value);
                }
            }
        }

        private void LoadSharingStatesConfiguration()
        {
            // The default of 1 means "sharing". Only a stored 0 acts, by muting; nothing here
            // unmutes.
            if (PlayerPrefs.GetInt("isSharingVideo", 1) == 0)
            {
                MuteVideoTransfer();
            }

            if (PlayerPrefs.GetInt("isSharingAudio", 1) == 0)
            {
                MuteAudioTransfer();
            }
        }

        private void UpdateScreens()
        {
            // Non-screen capture sources are dropped so that _screens stays parallel to the
            // dropdown options.
            _screens = _agoraManager.GetScreens().Where(x => x.type == ScreenCaptureSourceType.ScreenCaptureSourceType_Screen).ToArray();
            // Read before ClearOptions so that the previous choice can be restored by index after
            // the rebuild.
            int selectedScreen = _screensDropdown.value;
            _screensDropdown.ClearOptions();

            foreach (ScreenCaptureSourceInfo screen in _screens)
            {
                // Only whole screens are kept in _screens, so OnScreenChanged can index it by
                // dropdown index.
                TMP_Dropdown.OptionData optionData = new TMP_Dropdown.OptionData
                {
                    text = screen.sourceName
                };
                _screensDropdown.options.Add(optionData);
            }
            _screensDropdown.RefreshShownValue();
            
            // An empty list leaves the dropdown with no options.
            if (_screens.Length == 0)
            {
                Debug.LogWarning("Did not find any screen");
                return;
            }
            
            // Restores the index without notification, so a refresh does not restart capture or
            // rewrite PlayerPrefs.
            _screensDropdown.SetValueWithoutNotify(selectedScreen);
        }

        private void UpdateInputAudioDevices()
        {
            _inputAudioDevices = _agoraManager.GetInputAudioDevices();
            _inputAudioDevicesDropdown.ClearOptions();
            
            TMP_Dropdown.OptionData optionData = new TMP_Dropdown.OptionData
            {
                text = "Select input device to share"
            };
            
            _inputAudioDevicesDropdown.options.Add(optionData);
            
            foreach (DeviceInfo device in _inputAudioDevices)
            {
                optionData = new TMP_Dropdown.OptionData
                {
                    text = device.deviceName
                };
                
                _inputAudioDevicesDropdown.options.Add(optionData);
            }
            _inputAudioDevicesDropdown.RefreshShownValue();
            
            if (!_inputAudioDevices.Any())
            {
                Debug.LogWarning("Did not find any input audio devices");
                return;
            }
        }

        private void UpdateOutputAudioDevicesDropdown()
        {
            // The options are cleared before the emptiness check, so with no devices the dropdown
            // is left empty and the error popup is the only result.
            _outputAudioDevicesDropdown.ClearOptions();
            
            _outputAudioDevices = _agoraManager.GetOutputAudioDevices();
            
            if (!_outputAudioDevices.Any())
            {
                _popupPanel.CreatePopup(PopupType.Error, "Did not find any output audio devices. Please reinstall the application");
                return;
            }
            
            // Drops any device whose name contains "default" or "speakers", ignoring case. For
            // example, ["Default - X", "Speakers (Y)", "PrirarixAudio", "Headset"] becomes
            // ["PrirarixAudio", "Headset"]. The filtered array replaces _outputAudioDevices, so
            // indices line up with the options added below.
            _outputAudioDevices = _outputAudioDevices.Where(x => x.deviceName.IndexOf("default", StringComparison.OrdinalIgnoreCase) < 0).ToArray();
            _outputAudioDevices = _outputAudioDevices.Where(x => x.deviceName.IndexOf("speakers", StringComparison.OrdinalIgnoreCase) < 0).ToArray();

            foreach (DeviceInfo device in _outputAudioDevices)
            {
                TMP_Dropdown.OptionData optionData = new TMP_Dropdown.OptionData
                {
                    text = device.deviceName
                };

                _outputAudioDevicesDropdown.options.Add(optionData);
            }

            LoadAndSelectOutputAudioDevice();
        }

        private void LoadAndSelectOutputAudioDevice()
        {
            // Needed because the filters can remove every device even when Agora returned some,
            // and options[value] below requires at least one option.
            if (_outputAudioDevicesDropdown.options.Count == 0)
                return;
                
            string audioDeviceName = PlayerPrefs.GetString("sharingAudioDeviceName", String.Empty);

            // An empty or whitespace saved name falls back to the PrirarixAudio device name.
            if (audioDeviceName.IsNullOrEmptyOrWhiteSpace())
                audioDeviceName = "PrirarixAudio";
            
            // Matches by exact display text. With the filtered list ["PrirarixAudio", "Headset"]
            // and a saved "Headset", optionIndex is 1.
            int optionIndex = _outputAudioDevicesDropdown.options.FindIndex(x => x.text == audioDeviceName);

            if (optionIndex >= 0)
            {
                Utils.LogSystem.Log("Selecting " + audioDeviceName);
                _outputAudioDevicesDropdown.value = optionIndex;
                _outputAudioDevicesDropdown.onValueChanged.Invoke(_outputAudioDevicesDropdown.value);
            }
            else
            {
                // An unknown saved name falls back to the first option, and the handler is still
                // invoked so recording starts on some device.
                _outputAudioDevicesDropdown.value = 0;
                _outputAudioDevicesDropdown.onValueChanged.Invoke(_outputAudioDevicesDropdown.value);
            }

            _outputAudioDevicesDropdown.RefreshShownValue();

            // Writes back whichever name ended up selected, so a missing saved device is replaced
            // by the fallback's name for the next run.
            PlayerPrefs.SetString("sharingAudioDeviceName",
                _outputAudioDevicesDropdown.options[_outputAudioDevicesDropdown.value].text);
        }
        
        private void OnScreenChanged(int id)
        {
            // Checks against _screens rather than the options. With no screens found, every id is
            // rejected and capture is not started.
            if (id < 0 || id >= _screens.Length)
            {
                Debug.LogWarningFormat("Screen id ({0}) is invalid", id);
                return;
            }
            PlayerPrefs.SetString("sharingScreenDeviceName", _screens[id].sourceName);
            PlayerPrefs.Save();
            
            _agoraManager.StartCaptureScreen(_screens[id]);
        }

        [Obsolete("Input devices are not using for loopback")]
        private void OnInputAudioDeviceChanged(int id)
        {
        }
        
        private void OnOutputAudioDeviceChanged(int id)
        {
            if (id < 0 || id > _outputAudioDevicesDropdown.options.Count)
            {
                Debug.LogWarningFormat("Output audio device id ({0}) is invalid", id);
                return;
            }
            
            // The dropdown stays locked until the callback runs: right away when loopback is off,
            // or when StartLoopbackRecording invokes it.
            _outputAudioDevicesDropdown.interactable = false;
            
            // The dropdown index is used directly as the _outputAudioDevices index. This relies on
            // UpdateOutputAudioDevicesDropdown building both from the same filtered array.
            string deviceAudioName = id == -1 ? "PrirarixAudio" : _outputAudioDevices[id].deviceName;
            PlayerPrefs.SetString("sharingAudioDeviceName", deviceAudioName);

            Action callback = () =>
            {
                _outputAudioDevicesDropdown.interactable = true;
            };
            
            if (_agoraManager.IsLoopbackEnabled)
                _agoraManager.StartLoopbackRecording(deviceAudioName, callback).Except();
            else
                callback.Invoke();
        }

        private void OnProfileUnSelectedButtonClicked()
        {
            _panelsManager.OpenPanel<ProfilePanel>();
        }

        private void OnScreenSharingUnSelectedButtonClicked()
        {
            _panelsManager.OpenPanel<ScreenDisplayPanel>();
        }

        private void OnFileSharingUnSelectedButtonClicked()
        {
            _panelsManager.OpenPanel<FileSharingPanel>();
        }

        private void EnableLoadingActivity()
        {
            // Set before the buttons are hidden and before UpdateControlButtonsVisuals runs, so
            // the log-out button turns non-interactable for the whole process.
            _isConnecting = true;
            
            _connectionProgressActivity.SetActive(true);
            _disconnectButton.gameObject.SetActive(false);
            _connectButton.gameObject.SetActive(false);
            _waitingForRoomButton.gameObject.SetActive(false);
            
            UpdateControlButtonsVisuals();
        }

        private void OnConnectionProcessInterrupted()
        {
            // No new state is delivered here, so the connection's current IsConnected is used to
            // restore the buttons.
            UpdateVisualsFromConnectionState(_multiplayerConnection.IsConnected);
        }

        private void OnConnectionStateChanged(bool isConnected)
        {
            UpdateVisualsFromConnectionState(isConnected);
        }

        private void UpdateVisualsFromConnectionState(bool isConnected)
        {
            // Must be cleared before UpdateConnectionElementsStates is called, or its early return
            // would leave every connection button hidden after the progress indicator is turned
            // off.
            _isConnecting = false;
            UpdateControlButtonsVisuals();
            
            if (UserDataChangeTracker.TryGetUserData(out UserData userData))
            {
                UpdateConnectionElementsStates(isConnected, userData.RoomName);
            }
            else
            {
                UpdateConnectionElementsStates(isConnected, string.Empty);
            }
        }

        private void Connect()
        {
            // Connecting needs both stored user data and a room name that is not blank. Anything
            // else only shows an error popup.
            if (UserDataChangeTracker.TryGetUserData(out UserData userData)
                && !userData.RoomName.IsNullOrEmptyOrWhiteSpace())
            {
                _multiplayerConnection.Connect(userData.RoomName, "").Except();
            }
            else
            {
                _popupPanel.CreatePopup(PopupType.Error, "You should be logged in and created or joined a room from your VR application");
            }
        }

        private void Disconnect()
        {
            _multiplayerConnection.Disconnect();
        }

        private void OnWaitingForRoomButtonClicked()
        {
            _popupPanel.CreatePopup(PopupType.Info, "You should create or join room from your VR application to be able to connect");
        }

        private void MuteVideoTransfer()
        {
            _agoraManager.MuteSharingVideo();
        }

        private void UnmuteVideoTransfer()
        {
            _agoraManager.UnmuteSharingVideo();
        }

        private void MuteAudioTransfer()
        {
            _agoraManager.MuteSharingAudio();
        }

        private void UnmuteAudioTransfer()
        {
            _agoraManager.UnmuteSharingAudio();
        }

        private void UpdateControlButtonsVisuals()
        {
            _profileSelectedButton.gameObject.SetActive(_panelsManager.ActivePanel is ProfilePanel);
            _profileUnSelectedButton.gameObject.SetActive(!(_panelsManager.ActivePanel is ProfilePanel));

            _screenSharingSelectedButton.gameObject.SetActive(_panelsManager.ActivePanel is ScreenDisplayPanel);
            _screenSharingUnSelectedButton.gameObject.SetActive(!(_panelsManager.ActivePanel is ScreenDisplayPanel));

            _fileSharingSelectedButton.gameObject.SetActive(_panelsManager.ActivePanel is FileSharingPanel);
            _fileSharingUnSelectedButton.gameObject.SetActive(!(_panelsManager.ActivePanel is FileSharingPanel));
            // File sharing can be opened only while connected. The selected-state button is not
            // affected by this.
            _fileSharingUnSelectedButton.interactable = _multiplayerConnection.IsConnected;
            
            // Log out appears only on the profile tab, and it is blocked while connecting or
            // connected.
            _logOutButton.gameObject.SetActive(_panelsManager.ActivePanel is ProfilePanel);
            _logOutButton.interactable = !_isConnecting && !_multiplayerConnection.IsConnected;
        }

        private void OnUserDataChanged(UserData userData)
        {
            UpdateConnectionElementsStates(_multiplayerConnection.IsConnected, userData.RoomName);
        }

        private void OnUserLoggedOut()
        {
            UpdateConnectionElementsStates(_multiplayerConnection.IsConnected, string.Empty);
        }

        private void UpdateConnectionElementsStates(bool isConnected, string roomName)
        {
            // While a connect or disconnect is running, the progress indicator stays and the
            // buttons stay hidden until UpdateVisualsFromConnectionState clears the flag.
            if(_isConnecting)
                return;
            
            // Login is read from the auth service's User at call time, not from the roomName
            // argument.
            bool isLoggedIn = _firebaseAuthService.User != null;
            
            _connectionProgressActivity.SetActive(false);
            // Disconnect depends only on isConnected. When logged in and not connected, exactly
            // one of connect and waiting-for-room is shown, chosen by whether roomName is blank.
            // When logged out and not connected, none of the three is shown.
            _disconnectButton.gameObject.SetActive(isConnected);
            _connectButton.gameObject.SetActive(isLoggedIn && !isConnected && !roomName.IsNullOrEmptyOrWhiteSpace());
            _waitingForRoomButton.gameObject.SetActive(isLoggedIn && !isConnected && roomName.IsNullOrEmptyOrWhiteSpace());
        }

        private void LogOut()
        {
            // The task is handed to Except rather than awaited, so the click handler returns at
            // once.
            LogOutAsync().Except();
        }

        private async System.Threading.Tasks.Task LogOutAsync()
        {
            // The indicator is shown with this panel as the key, and both result paths below hide
            // it with the same key.
            _progressIndicatorCanvas.Show(this);
            
            OperationResult result = await _firebaseAuthService.LogOut();

            if (!result.IsSuccess)
            {
                _progressIndicatorCanvas.Hide(this);
                _popupPanel.CreatePopup(PopupType.Error, result.Message);
                return;
            }
            
            // Opening SignInPanel raises OnActivePanelChanged, which disables this panel's
            // interaction.
            _panelsManager.OpenPanel<SignInPanel>();
            _progressIndicatorCanvas.Hide(this);
        }
    }
}
