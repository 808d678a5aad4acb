// The start's part of the engine: builds in code the project context and the screen-sharing scene
// that Unity would load from the ProjectContext prefab and the scene file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Agora.Rtc;
using EvnoTro.FMETP;
using EvnoTro.FMWebSocket;
using Prirarix.Runtime.Agora;
using Prirarix.Runtime.Configs;
using Prirarix.Runtime.EntryPoints;
using Prirarix.Runtime.FMETP;
using Prirarix.Runtime.Inputs;
using Prirarix.Runtime.Installers;
using Prirarix.Runtime.Network.Management;
using Prirarix.Runtime.Popups;
using Prirarix.Runtime.ScreenDisplay;
using Prirarix.Runtime.UI;
using Prirarix.Runtime.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;

namespace Prirarix.Host
{
    /// <summary>
    /// What the start keeps: both contexts and the objects a person reaches by path (the scene's top
    /// objects and the project's popups, busy indicator and log overlay).
    /// </summary>
    internal sealed class World
    {
        /// <summary>
        /// Installed inside Build before the scene context is created; the popups, busy indicator
        /// and log overlay at the end of Roots are resolved from its container.
        /// </summary>
        internal ProjectContext Project;
        /// <summary>
        /// Created with Project as an argument and installed after it.
        /// </summary>
        internal SceneContext Scene;
        /// <summary>
        /// The PanelsManager on the Scene's Panels child, the same object passed to the scene
        /// installer as _panelsManager.
        /// </summary>
        internal PanelsManager Panels;
        /// <summary>
        /// The PopupPanel resolved from the project container after both installs; the same
        /// transform is also added to Roots.
        /// </summary>
        internal Transform Popups;
        /// <summary>
        /// Filled only at the end of Build: first the Scene's direct children in sibling order,
        /// then the popups, busy indicator and log overlay, in that order.
        /// </summary>
        internal readonly List<Transform> Roots = new List<Transform>();
    }

    /// <summary>
    /// Creates everything under inactive roots (ProjectContext, Scene, and Prefabs for templates),
    /// lays objects out with Go and wires their serialized fields by name with Set before either
    /// context is installed.
    /// </summary>
    internal static class Builder
    {
        /// <summary>
        /// DeclaredOnly makes each GetField search one class only, so Set walks BaseType itself; a
        /// private field of a base class is never returned when searching from a derived type
        /// anyway.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Holder of every template object; Build sets it first, and PopupPanel, PopupData, Busy
        /// and Log parent under it, so calling them before Build makes Go read the position of a
        /// null parent.
        /// </summary>
        private static Transform _prefabs;

        /// <summary>
        /// Sets serialized fields by name, private ones of base classes too: Set(o, "_a", a, "_b", b).
        /// </summary>
        internal static T Set<T>(T target, params object[] namesAndValues)
        {
            // Arguments are read in pairs, name then value; an odd count throws
            // IndexOutOfRangeException when the last name's value is read.
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                FieldInfo field = null;
                // Starts at the runtime type and moves one base class per pass until a class
                // declares the field; if BaseType becomes null first, the step throws
                // MissingFieldException naming the runtime type and the field.
                for (Type t = target.GetType(); field == null; t = t.BaseType ?? throw new MissingFieldException(target.GetType().Name, (string)namesAndValues[i]))
                {
                    field = t.GetField((string)namesAndValues[i], Flags);
                }
                // FieldInfo.SetValue throws ArgumentException when the value does not fit the
                // field's type, for example an int for a TextMeshProUGUI field.
                field.SetValue(target, namesAndValues[i + 1]);
            }
            // Returning the target lets calls nest, as in Set(Add<AgoraManager>(...),
            // "_agoraAppConfig", agoraConfig).
            return target;
        }

        internal static World Build()
        {
            var world = new World();
            // Prefabs is never activated here, so the templates built under it never run Awake or
            // Update themselves.
            _prefabs = Root("Prefabs").transform;

            // Project context: the UI prefabs, the avatar collection and the project installers.
            GameObject project = Root("ProjectContext");
            // PopupPanel, Busy and Log all build under _prefabs, so they need it set just above.
            var installer = Set(project.AddComponent<ProjectInstaller>(), "_popupPanel", PopupPanel(), "_progressIndicatorCanvas", Busy(), "_logCanvas", Log());
            // One collection holding three AvatarConfigs, keyed avatar_1, avatar_2 and avatar_3 in
            // that order.
            var avatars = ScriptableObject.CreateInstance<AvatarCollectionConfig>(c => Set(c, "_avatarConfigs", new[] { "avatar_1", "avatar_2", "avatar_3" }
                .Select(key => ScriptableObject.CreateInstance<AvatarConfig>(a => Set(a, "_key", key))).ToArray()));
            world.Project = new ProjectContext(project, new MonoInstaller[] { installer },
                new ScriptableObjectInstaller[] { ScriptableObject.CreateInstance<ProjectConfigInstaller>(i => Set(i, "_avatarCollectionConfig", avatars)) });
            // Installed before any scene object is built, so the scene context can be given an
            // already installed project context.
            world.Project.Install();

            // Scene settings and the prefabs its installer spawns.
            var agoraConfig = ScriptableObject.CreateInstance<AgoraAppConfig>(a => Set(a, "_appId", "app-id", "_appCertificate", "app-certificate"));
            var settings = ScriptableObject.CreateInstance<PrirarixAppSettings>(s => Set(s, "_agoraAppConfig", agoraConfig));
            // Streamer, its Video child and the relay and encoder below are templates under
            // Prefabs, not scene objects.
            GameObject streamer = Go(_prefabs, "Streamer", typeof(FmetpStreamBroadcaster), typeof(RawImageFitter));
            GameObject video = Go(streamer.transform, "Video", typeof(RawImage), typeof(VideoSurface), typeof(AspectRatioFitter));
            video.SetActive(false);
            // The fitter drives the Video child's RawImage and AspectRatioFitter; the broadcaster
            // below gets both this fitter and the Video child's VideoSurface.
            var fitter = Set(streamer.GetComponent<RawImageFitter>(), "_rawImage", video.GetComponent<RawImage>(), "_aspectRatioFitter", video.GetComponent<AspectRatioFitter>());
            // The relay's port is the streaming server's setting, PRIRARIX_WS_PORT.
            var webSocket = Set(Add<FMWebSocketManager>(streamer.transform, "WebSocket"), "_port", int.Parse(Environment.GetEnvironmentVariable("PRIRARIX_WS_PORT") ?? "3000"));
            // The port above is 3000 when PRIRARIX_WS_PORT is unset; a value that is not a whole
            // number makes int.Parse throw and ends Build.
            Set(streamer.GetComponent<FmetpStreamBroadcaster>(), "_fmWebSocketManager", webSocket,
                "_encoder", Add<TextureEncoder>(streamer.transform, "Encoder"), "_agoraVideoSurface", video.GetComponent<VideoSurface>(), "_agoraRawImageFitter", fitter);

            // The scene: panels in the middle, controls on the left, sharing status on the right.
            GameObject scene = Root("Scene");
            Transform s = scene.transform;
            // Each panel gets the same position, so all six overlap at x 960; PanelsManager is
            // what decides which one shows.
            var signIn = Panel<SignInPanel>(s, "SignIn", 960);
            Set(signIn, "_signInAnonymouslyButton", Button(signIn.transform, "GuestButton", "Continue as guest"),
                "_registerButton", Button(signIn.transform, "RegisterButton", "Register"), "_loginButton", Button(signIn.transform, "LoginButton", "Log in"));
            // The submit buttons come out as LoginButton and RegisterButton, since EmailPanel
            // names them after the panel.
            var login = EmailPanel<LoginEmailPasswordPanel>(s, "Login", "Log in");
            var register = EmailPanel<RegisterEmailPasswordPanel>(s, "Register", "Register");
            var profile = Panel<ProfilePanel>(s, "Profile", 960);
            Transform p = profile.transform;
            Set(profile, "_loginTypeTextComponent", Text(p, "LoginTypeText"), "_nicknameInputFieldComponent", Add<TMP_InputField>(p, "NicknameField"),
                "_saveNicknameButton", Button(p, "SaveNicknameButton", "Save nickname"), "_avatarCreatorButton", Button(p, "AvatarButton", "Change avatar"),
                "_registerButton", Button(p, "RegisterButton", "Register"), "_fileSharingButton", Button(p, "FileSharingButton", "File sharing"));
            var files = Panel<FileSharingPanel>(s, "Files", 960);
            Transform f = files.transform;
            Set(files, "_openPanelButton", Button(f, "OpenFolderButton", "Open shared folder"), "_uploadFilesButton", Button(f, "UploadButton", "Upload files"),
                "_clearCloudFolderButton", Button(f, "ClearCloudButton", "Clear cloud folder"), "_backButton", Button(f, "BackButton", "Back"));
            var screen = Panel<ScreenDisplayPanel>(s, "Screen", 960);
            Set(screen, "_rawImage", Add<RawImage>(screen.transform, "Picture"));
            // The list holds the six panels in build order, which is also their sibling order
            // under Scene.
            world.Panels = Set(Add<PanelsManager>(s, "Panels"), "_panels", new List<PanelUI> { signIn, login, register, profile, files, screen });

            // Children are placed relative to this object's position at the moment each one is
            // made.
            GameObject controls = Go(s, "Controls", typeof(CanvasGroup), typeof(ControlsPanel));
            Transform c = controls.transform;
            c.position = new Vector3(200, 1040, 0);
            // Each tab has a selected and an unselected button; Connect, Disconnect, Waiting and
            // the connecting text start inactive, and _connectionProgressActivity takes the text's
            // GameObject rather than the component.
            Set(controls.GetComponent<ControlsPanel>(), "_canvasGroup", controls.GetComponent<CanvasGroup>(),
                "_profileSelectedButton", Button(c, "ProfileSelectedButton", "Profile"), "_profileUnSelectedButton", Button(c, "ProfileButton", "Profile"),
                "_screenSharingSelectedButton", Button(c, "ScreenSelectedButton", "Screen"), "_screenSharingUnSelectedButton", Button(c, "ScreenButton", "Screen"),
                "_fileSharingSelectedButton", Button(c, "FilesSelectedButton", "Files"), "_fileSharingUnSelectedButton", Button(c, "FilesButton", "Files"),
                "_screensDropdown", Dropdown(c, "ScreensDropdown"), "_inputAudioDevicesDropdown", Dropdown(c, "InputDevicesDropdown"),
                "_outputAudioDevicesDropdown", Tooltip(Dropdown(c, "OutputDevicesDropdown"), "Sound the VR app hears"),
                "_updatePanelButton", Tooltip(Button(c, "RefreshButton", "Refresh"), "Lists the screens and audio devices again"),
                "_connectButton", Hidden(Button(c, "ConnectButton", "Connect")), "_disconnectButton", Hidden(Button(c, "DisconnectButton", "Disconnect")),
                "_waitingForRoomButton", Hidden(Button(c, "WaitingButton", "Waiting for room")), "_connectionProgressActivity", Hidden(Text(c, "ConnectingText", "Connecting...")).gameObject,
                "_muteVideoTransferButton", Button(c, "MuteVideoButton", "Stop sharing screen"), "_unmuteVideoTransferButton", Button(c, "UnmuteVideoButton", "Share screen"),
                "_muteAudioTransferButton", Button(c, "MuteAudioButton", "Stop sharing audio"), "_muteHalfAudioTransferButton", Button(c, "MuteHalfAudioButton", "Stop sharing audio"),
                "_unmuteAudioTransferButton", Button(c, "UnmuteAudioButton", "Share audio"), "_logOutButton", Button(c, "LogOutButton", "Log out"),
                "_prirarixAppSettings", settings, "_appVersionTextComponent", Text(c, "VersionText"));
            // Hidden only after the Set call, so ControlsPanel still holds this dropdown;
            // Transform.Find matches direct children of Controls by name.
            Hidden(c.Find("InputDevicesDropdown"));
            GameObject status = Go(s, "Status", typeof(SharingStatusPanel));
            status.transform.position = new Vector3(1700, 1040, 0);
            Set(status.GetComponent<SharingStatusPanel>(), "_connectionStateTextComponent", Text(status.transform, "ConnectionText"),
                "_sharingScreenStateTextComponent", Text(status.transform, "ScreenText"), "_sharingAudioStateTextComponent", Text(status.transform, "AudioText"));
            // EntryPoint and EventSystem get their components but no fields set.
            Go(s, "EntryPoint", typeof(ScreenSharingSceneEntryPoint));
            Go(s, "EventSystem", typeof(EventSystem), typeof(UITabButtonHandler));

            // Multiplayer and Agora are built under Prefabs; the Agora manager is given the same
            // agoraConfig that settings carries.
            var sceneInstaller = Set(Add<ScreenSharingSceneInstaller>(s, "SceneContext"), "_panelsManager", world.Panels, "_controlsPanel", controls.GetComponent<ControlsPanel>(),
                "_multiplayerConnection", Add<MultiplayerConnection>(_prefabs, "Multiplayer"), "_agoraManager", Set(Add<AgoraManager>(_prefabs, "Agora"), "_agoraAppConfig", agoraConfig),
                "_fmetpStreamBroadcaster", streamer.GetComponent<FmetpStreamBroadcaster>());
            world.Scene = new SceneContext(world.Project, scene, new MonoInstaller[] { sceneInstaller },
                new ScriptableObjectInstaller[] { ScriptableObject.CreateInstance<ScreenSharingSceneConfigInstaller>(i => Set(i, "_prirarixAppSettings", settings)) });
            world.Scene.Install();

            // Takes whatever children Scene has after installing, in sibling order; of those built
            // here that is the six panels, Panels, Controls, Status, EntryPoint, EventSystem, then
            // SceneContext.
            world.Roots.AddRange(s.Cast<Transform>());
            world.Roots.Add(world.Popups = world.Project.Container.Resolve<PopupPanel>().transform);
            world.Roots.Add(world.Project.Container.Resolve<ProgressIndicatorCanvas>().transform);
            world.Roots.Add(world.Project.Container.Resolve<LogCanvas>().transform);
            return world;
        }

        /// <summary>
        /// An inactive top object: what is built under it wakes only when it is activated.
        /// </summary>
        private static GameObject Root(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// A UI object below its parent's last child, 40 pixels lower.
        /// </summary>
        private static GameObject Go(Transform parent, string name, params Type[] components)
        {
            // Created with a RectTransform, so the cast to RectTransform below always holds.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent);
            // childCount is read after SetParent, so it already counts the new object: Controls at
            // y 1040 gets ProfileSelectedButton at 1000 and ProfileButton at 960, each 40 lower
            // than the last.
            go.transform.position = parent.position + new Vector3(0, -40 * parent.childCount, 0);
            ((RectTransform)go.transform).sizeDelta = new Vector2(160, 30);
            foreach (Type type in components)
            {
                go.AddComponent(type);
            }
            return go;
        }

        /// <summary>
        /// Creates a child carrying only T (besides its RectTransform) and returns that component.
        /// </summary>
        private static T Add<T>(Transform parent, string name) where T : Component => (T)Go(parent, name, typeof(T)).GetComponent(typeof(T));

        /// <summary>
        /// Returns the same component, so a call can be wrapped inline inside a Set argument list.
        /// </summary>
        private static T Hidden<T>(T component) where T : Component
        {
            component.gameObject.SetActive(false);
            return component;
        }

        private static TextMeshProUGUI Text(Transform parent, string name, string text = "")
        {
            var component = Add<TextMeshProUGUI>(parent, name);
            component.text = text;
            return component;
        }

        /// <summary>
        /// The label is always a direct child named Label, which Label(button) looks up again.
        /// </summary>
        private static Button Button(Transform parent, string name, string label)
        {
            var button = Add<Button>(parent, name);
            Text(button.transform, "Label", label);
            return button;
        }

        /// <summary>
        /// Only works on buttons made by Button; any other button has no Label child, so Find gives
        /// null and the GetComponent call throws.
        /// </summary>
        private static TextMeshProUGUI Label(Button button) => button.transform.Find("Label").GetComponent<TextMeshProUGUI>();

        /// <summary>
        /// A dropdown whose list template carries DropdownList, lower than its 200 minimum.
        /// </summary>
        private static TMP_Dropdown Dropdown(Transform parent, string name)
        {
            var dropdown = Add<TMP_Dropdown>(parent, name);
            // The template is the dropdown's first child, 40 below it.
            GameObject template = Go(dropdown.transform, "Template", typeof(DropdownList));
            ((RectTransform)template.transform).sizeDelta = new Vector2(160, 120);
            // Inactive, so the template is only a pattern for the list and is not shown itself.
            template.SetActive(false);
            dropdown.template = (RectTransform)template.transform;
            return dropdown;
        }

        /// <summary>
        /// A tooltip to the right of the target, shown by a TooltipController on the target.
        /// </summary>
        private static T Tooltip<T>(T target, string text) where T : Component
        {
            var tooltip = Add<Tooltip>(target.transform, "Tooltip");
            // This overrides Go's downward step: the tooltip sits level with its target, 200 to
            // the right.
            tooltip.transform.position = target.transform.position + new Vector3(200, 0, 0);
            ((RectTransform)tooltip.transform).sizeDelta = new Vector2(200, 40);
            // The text goes on the tooltip's own object, next to its Tooltip component.
            tooltip.gameObject.AddComponent<TextMeshProUGUI>().text = text;
            // The field is named tooltip here, without the underscore used by the other fields.
            Set(target.gameObject.AddComponent<TooltipController>(), "tooltip", tooltip);
            return target;
        }

        /// <summary>
        /// The y is always 1040 and every call passes 960 as x, which overrides Go's offset.
        /// </summary>
        private static T Panel<T>(Transform parent, string name, float x) where T : PanelUI
        {
            GameObject go = Go(parent, name, typeof(CanvasGroup), typeof(T));
            go.transform.position = new Vector3(x, 1040, 0);
            return Set(go.GetComponent<T>(), "_canvasGroup", go.GetComponent<CanvasGroup>());
        }

        /// <summary>
        /// The submit button is named after the panel: "Login" gives LoginButton, labelled with
        /// submit.
        /// </summary>
        private static T EmailPanel<T>(Transform parent, string name, string submit) where T : EmailPasswordPanel
        {
            T panel = Panel<T>(parent, name, 960);
            Transform t = panel.transform;
            return Set(panel, "_emailInputField", Add<TMP_InputField>(t, "EmailField"), "_emailWarningTextComponent", Text(t, "EmailWarningText"),
                "_passwordInputField", Add<TMP_InputField>(t, "PasswordField"), "_passwordWarningTextComponent", Text(t, "PasswordWarningText"),
                "_showPasswordButton", Button(t, "ShowPasswordButton", "Show"), "_hidePasswordButton", Button(t, "HidePasswordButton", "Hide"),
                "_signInButton", Button(t, name + "Button", submit), "_backButton", Button(t, "BackButton", "Back"));
        }

        /// <summary>
        /// The popups prefab: popups go under it, the dimming Background shows while any is open.
        /// </summary>
        private static PopupPanel PopupPanel()
        {
            GameObject go = Go(_prefabs, "Popups", typeof(PopupPanel));
            go.transform.position = new Vector3(960, 700, 0);
            // Builds one template per PopupType member, in the order Enum.GetValues returns them
            // (ascending by value).
            var data = ScriptableObject.CreateInstance<PopupsData>(d => Set(d, "_popups", Enum.GetValues(typeof(PopupType)).Cast<PopupType>().Select(PopupData).ToList()));
            GameObject background = Go(go.transform, "Background");
            background.SetActive(false);
            // The panel's own transform is the container, so popups go under the Popups object
            // itself.
            return Set(go.GetComponent<PopupPanel>(), "_popupsData", data, "_popupsContainer", go.transform, "_backgroundObject", background);
        }

        /// <summary>
        /// Only PopupType.Confirm gets a ConfirmPopup with Yes and No; every other type gets a
        /// plain Popup with one OK button; the header text is the type's name, for example Confirm.
        /// </summary>
        private static PopupData PopupData(PopupType type)
        {
            bool confirm = type == PopupType.Confirm;
            GameObject go = Go(_prefabs, type.ToString(), confirm ? typeof(ConfirmPopup) : typeof(Popup));
            Transform t = go.transform;
            t.position = new Vector3(960, 700, 0);
            Popup popup = Set(go.GetComponent<Popup>(), "_header", Text(t, "HeaderText"), "_image", Add<Image>(t, "Icon"), "_content", Text(t, "Text"));
            Button ok = Button(t, "OKButton", confirm ? "Yes" : "OK");
            Set(popup, "_confirmButton", ok, "_confirmButtonTextComponent", Label(ok));
            if (confirm)
            {
                Button cancel = Button(t, "CancelButton", "No");
                Set(popup, "_cancelButton", cancel, "_cancelButtonTextComponent", Label(cancel));
            }
            // PopupData is a plain object, filled by name the same way as the components.
            return Set(new PopupData(), "_popupPrefab", popup, "_popupType", type, "_header", type.ToString());
        }

        private static ProgressIndicatorCanvas Busy()
        {
            // The canvas and the panel share one object; the Spinner child is the panel's
            // _graphics and starts inactive.
            GameObject go = Go(_prefabs, "Busy", typeof(ProgressIndicatorCanvas), typeof(ProgressIndicatorPanel));
            GameObject spinner = Go(go.transform, "Spinner");
            spinner.SetActive(false);
            return Set(go.GetComponent<ProgressIndicatorCanvas>(), "_progressIndicatorPanel", Set(go.GetComponent<ProgressIndicatorPanel>(), "_graphics", spinner));
        }

        /// <summary>
        /// The log overlay starts dimmed: half-visible text, no background.
        /// </summary>
        private static LogCanvas Log()
        {
            GameObject go = Go(_prefabs, "Log", typeof(LogCanvas));
            var background = Add<CanvasGroup>(go.transform, "Background");
            background.alpha = 0;
            GameObject text = Go(go.transform, "Text", typeof(TextMeshProUGUI), typeof(CanvasGroup));
            text.GetComponent<CanvasGroup>().alpha = 0.5f;
            return Set(go.GetComponent<LogCanvas>(), "_textComponent", text.GetComponent<TextMeshProUGUI>(),
                "_textCanvasGroup", text.GetComponent<CanvasGroup>(), "_backgroundCanvasGroup", background);
        }
    }
}
