/*
 * Starts a local WebSocket server executable through bash, joins it as a room and sends each frame
 * from the texture encoder to the other room members. The encoder's source texture follows the
 * Agora raw image fitter. Its output size is set once at injection from the screen resolution,
 * capped at the pixel count of 1920x1080 and rounded down to multiples of four. The server's
 * standard output is watched, and a line containing "Error" posts a restart to the main thread,
 * guarded by a flag. The local IP is published to Firestore as "sharingScreenIp" when multiplayer
 * connects, and is cleared when the server stops or when user data first loads while offline.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Agora.Rtc;
using Atils.Runtime.Extensions;
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.Network.Management;
using Prirarix.Runtime.Popups;
using Prirarix.Runtime.ScreenDisplay;
using Prirarix.Runtime.UI;
using Prirarix.Runtime.Utils;
using Prirarix.Runtime.Utils.Extensions;
using EvnoTro.FMETP;
using EvnoTro.FMWebSocket;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using Debug = UnityEngine.Debug;

namespace Prirarix.Runtime.FMETP
{
    public class FmetpStreamBroadcaster : MonoBehaviour
    {
        [SerializeField]
        private FMWebSocketManager _fmWebSocketManager;

        [SerializeField]
        private TextureEncoder _encoder;

        [SerializeField]
        private VideoSurface _agoraVideoSurface;

        [SerializeField]
        private RawImageFitter _agoraRawImageFitter;

        /// <summary>
        /// Null when no server is tracked. StartServer checks it to avoid launching a second
        /// process, and StopServer sets it back to null.
        /// </summary>
        private Process _websocketServerProcess;
        /// <summary>
        /// True while RestartServer is running, so further error lines that arrive during a restart
        /// are dropped.
        /// </summary>
        private bool _isRestartingServer;
        /// <summary>
        /// Captured in Start and used by the output handler, which runs off the main thread, to
        /// post restarts back to Unity's main thread.
        /// </summary>
        private SynchronizationContext _mainThreadContext;

        [Inject]
        private FirebaseFirestoreService _firebaseFirestoreService;

        [Inject]
        private MultiplayerConnection _multiplayerConnection;

        [Inject]
        private PopupPanel _popupPanel;

        private readonly string _webServerPath =
            Path.Combine("/Library/Application Support/Prirarix", WEB_SERVER_NAME);

        /// <summary>
        /// 1920 * 1080 = 2073600 pixels.
        /// </summary>
        private const int MAX_PIXELS = 2073600; // 1080p

        public const string WEB_SERVER_NAME = "fmwebsocket-macos";
        public event System.Action<RawImage> OnImageChangedEvent;

        public RawImage AgoraRawImage => _agoraRawImageFitter.RawImage;

        /// <summary>
        /// Zenject calls this after field injection, so the encoder's resolution is fixed before
        /// Start launches the stream.
        /// </summary>
        [Inject]
        public void Construct()
        {
            //Set resolution for FMETP encoder
            var currentRes = Screen.currentResolution;
            var scaledRes = GetScaledResolution(currentRes.width, currentRes.height, MAX_PIXELS);
            _encoder.Resolution = new Vector2(scaledRes.x, scaledRes.y);
            Debug.Log($"FMETP texture: Screen resolution: {currentRes.width}x{currentRes.height} => Scaled resolution: {scaledRes.x}x{scaledRes.y}");
        }

        /// <summary>
        /// Each subscription here is removed in OnDisable, so frames are only sent while the
        /// component is enabled.
        /// </summary>
        private void OnEnable()
        {
            UserDataChangeTracker.OnGetUserDataFirstTimeEvent += OnGetUserDataFirstTime;
            _multiplayerConnection.OnConnectionStateChangedEvent += OnMultiplayerConnectionStateChanged;

            _agoraRawImageFitter.OnImageChangedEvent += OnImageChanged;
            _encoder.OnDataByteReadyEvent.AddListener(OnDataByteReady);
        }

        private void OnDisable()
        {
            UserDataChangeTracker.OnGetUserDataFirstTimeEvent -= OnGetUserDataFirstTime;
            _multiplayerConnection.OnConnectionStateChangedEvent -= OnMultiplayerConnectionStateChanged;

            _agoraRawImageFitter.OnImageChangedEvent -= OnImageChanged;
            _encoder.OnDataByteReadyEvent.RemoveListener(OnDataByteReady);
        }

        private void Start()
        {
            // The context is captured before StartServer so that it is already set when the first
            // output line reaches the handler.
            _mainThreadContext = SynchronizationContext.Current;
            StartServer();
            StartServerListening(NetworkUtils.GetLocalIPAddress());
        }

        private void OnDestroy()
        {
            StopServerListening();
            StopServer();
        }

        public void SetVideoSource(uint userId, string chanelId, VIDEO_SOURCE_TYPE videoSourceType)
        {
            Debug.Log($"SetVideoSource for user {userId}, chanelId {chanelId}");
            // The game object is activated on every call because DisableVideoSource only
            // deactivates it.
            _agoraVideoSurface.gameObject.SetActive(true);
            _agoraVideoSurface.SetForUser(userId, chanelId, videoSourceType);
        }

        public void DisableVideoSource()
        {
            Debug.Log("$DisableVideoSource");
            _agoraVideoSurface.gameObject.SetActive(false);
        }

        /// <summary>
        /// Points the WebSocket manager at this machine's address, then joins or creates a room on
        /// the locally launched server.
        /// </summary>
        private void StartServerListening(string localIp)
        {
            //Setup fmwebsocket listener
            _fmWebSocketManager.Action_SetIP(localIp);
            _fmWebSocketManager.Action_JoinOrCreateRoom();
        }

        private void StopServerListening()
        {
            _fmWebSocketManager.Action_Close();
        }

        private void StartServer()
        {
            // A tracked process means a server is already running, so the call only warns and
            // changes nothing.
            if (_websocketServerProcess != null)
            {
                Debug.LogWarning("Server is already running");
                return;
            }

            // If the executable is missing, an error popup is shown and the field stays null, so a
            // later restart tries to launch it again.
            if (!File.Exists(_webServerPath))
            {
                var message = $"Web server app not found by path: {_webServerPath}";
                Debug.LogError(message);
                _popupPanel.CreatePopup(PopupType.Error,
                    "Could not start the local streaming process: " + message);

                return;
            }

            StartMacWebServerProcess();
        }

        /// <summary>
        /// Does nothing when no process is tracked, which makes repeated calls from OnDestroy and
        /// RestartServer harmless.
        /// </summary>
        private void StopServer()
        {
            if (_websocketServerProcess != null)
            {
                Debug.Log("Close web app server");

                // The handler is detached before Close so that output arriving late cannot start
                // another restart on a disposed process. Close alone leaves the server running.
                _websocketServerProcess.OutputDataReceived -= WebsocketServerProcessOutputHandler;
                if (!_websocketServerProcess.HasExited) _websocketServerProcess.Kill();
                _websocketServerProcess.Close();
                _websocketServerProcess.Dispose();
                _websocketServerProcess = null;

                //Remove IP address from firebase
                _firebaseFirestoreService.UploadUserData<string>(
                    "sharingScreenIp", string.Empty).Except();
            }
        }

        /// <summary>
        /// On the first user-data load while offline, any address left over from an earlier session
        /// is cleared. If multiplayer is already connected, the clear is skipped and the published
        /// address is kept.
        /// </summary>
        private void OnGetUserDataFirstTime(UserData userData)
        {
            if (_multiplayerConnection.IsConnected)
            {
                Debug.LogError("Got user data for the first time while connected to multiplayer. This is not allowed.");
                return;
            }

            _firebaseFirestoreService.UploadUserData<string>(
                "sharingScreenIp", string.Empty).Except();
        }

        /// <summary>
        /// RestartServer also calls this with the current state, so after a restart the address is
        /// republished only when connected. A false value does nothing.
        /// </summary>
        private void OnMultiplayerConnectionStateChanged(bool isConnected)
        {
            if (isConnected)
            {
                var localIp = NetworkUtils.GetLocalIPAddress();
                // The address is published on connect and after a server restart. Disconnecting does
                // not clear it here. It is cleared only by StopServer or on the first user data load.
                _firebaseFirestoreService.UploadUserData<string>(
                    "sharingScreenIp", localIp).Except();
            }
        }

        /// <summary>
        /// Subscribers are told about the new image first, and then its texture becomes the
        /// encoder's stream source.
        /// </summary>
        private void OnImageChanged(RawImage rawImage, float aspectRatio)
        {
            OnImageChangedEvent?.Invoke(rawImage);
            _encoder.StreamTexture = rawImage.texture;
        }

        /// <summary>
        /// Invoked for each encoded chunk. The data goes to every other member of the joined room.
        /// </summary>
        private void OnDataByteReady(byte[] data)
        {
            _fmWebSocketManager.SendToOthers(data);
        }

        /// <summary>
        /// The executable is run through bash -c with its path formatted by FormatString. Output
        /// redirection needs UseShellExecute set to false.
        /// </summary>
        private void StartMacWebServerProcess()
        {
            //Start the server
            _websocketServerProcess = new Process
            {
                StartInfo =
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \"{(_webServerPath).FormatString()}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            // The handler is attached before Start so that no early output line is missed.
            _websocketServerProcess.OutputDataReceived += WebsocketServerProcessOutputHandler;
            _websocketServerProcess.Start();
            // Must follow Start. It begins asynchronous line reads, which raise OutputDataReceived
            // on a background thread.
            _websocketServerProcess.BeginOutputReadLine();
        }

        private void WebsocketServerProcessOutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Data is null when the stream closes, so the trim is null-conditional and the empty
            // check that follows returns early.
            var output = outLine.Data;
            //https://stackoverflow.com/questions/49201236/find-substring-in-case-insensitive-mode-in-c-sharp
            output = output?.Trim();

            //https://www.baeldung.com/cs/string-empty-vs-empty-vs-null
            if (output.IsNullOrEmptyOrWhiteSpace()) return;

            Debug.Log($"<color=yellow>[Network]</color> {output}");

            //https://stackoverflow.com/a/2234024/3633603
            if (output.Contains("Error", System.StringComparison.InvariantCultureIgnoreCase))
            {
                // This runs on the process output thread, so the restart is posted to Unity's main
                // thread. Any line containing "Error" in any letter case starts a restart.
                _mainThreadContext.Post(_ => RestartServer().Except(), null);
            }
        }

        /// <summary>
        /// Posted restarts all run on the main thread, so the flag check and set cannot interleave.
        /// Calls that arrive during the one-second wait return at once.
        /// </summary>
        private async Task RestartServer()
        {
            if (_isRestartingServer) return;
            //Return and restart
            Debug.Log("Restarting web app server");

            _isRestartingServer = true;
            try
            {
                // StopServer also clears the published sharingScreenIp. Peers see no address while the
                // restart is in progress, and it is published again when connected.
                StopServer();

                //Wait 1 sec
                await Task.Delay(1000);
                // If the executable has disappeared, StartServer shows its popup and no process is
                // tracked afterwards.
                StartServer();
                OnMultiplayerConnectionStateChanged(_multiplayerConnection.IsConnected);
            }
            finally
            {
                _isRestartingServer = false;
            }
        }

        // https://docs.unity3d.com/ScriptReference/RenderTexture-width.html
        private Vector2Int GetScaledResolution(int width, int height, int maxPixels)
        {
            var numPixels = width * height;
            if (numPixels <= maxPixels)
            {
                //Return the same resolution, round down modulo 4 for blit compute shader, else can only stream the same resolution
                //Otherwise the remote client will have a black screen whenever the sounce resolution is not modulo 4 (e.g 1440x900)
                width -= width % 4;
                height -= height % 4;
                return new Vector2Int(width, height);
            }

            // The float cast avoids integer division, which would give 0 for any ratio below one.
            float scale = Mathf.Sqrt(maxPixels / (float)numPixels);
            int newWidth = Mathf.FloorToInt(width * scale);
            int newHeight = Mathf.FloorToInt(height * scale);

            //Round down to nearest multiple of four for blit compute shader
            //https://docs.unity3d.com/Manual/class-ComputeShader.html
            int scaledWidth = newWidth - newWidth % 4;
            int scaledHeight = newHeight - newHeight % 4;

            return new Vector2Int(scaledWidth, scaledHeight);
        }
    }
}
