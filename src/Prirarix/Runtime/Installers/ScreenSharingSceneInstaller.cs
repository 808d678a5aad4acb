using Prirarix.Runtime.Agora;
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.FMETP;
using Prirarix.Runtime.Network.Management;
using Prirarix.Runtime.UI;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.Installers
{
    /// <summary>
    /// Scene-level installer. It binds two components already placed in the scene, instantiates
    /// three prefabs and registers two plain classes, each as a single NonLazy binding. Because the
    /// container instantiates the prefabs, their [Inject] fields are filled from this scene's
    /// bindings and from the project bindings. For example, MultiplayerConnection receives this
    /// scene's AgoraManager together with the project-wide FirebaseDatabaseService and PopupPanel.
    /// </summary>
    public class ScreenSharingSceneInstaller : MonoInstaller
    {
        [Header("Scene references")]
        [SerializeField] private PanelsManager _panelsManager;
        [SerializeField] private ControlsPanel _controlsPanel;

        [Header("Prefabs")]
        [SerializeField] private MultiplayerConnection _multiplayerConnection;
        [SerializeField] private AgoraManager _agoraManager;
        [SerializeField] private FmetpStreamBroadcaster _fmetpStreamBroadcaster;

        public override void InstallBindings()
        {
            // FromInstance binds the existing scene object and does not create a copy.
            Container.Bind<PanelsManager>().FromInstance(_panelsManager).AsSingle().NonLazy();
            Container.Bind<ControlsPanel>().FromInstance(_controlsPanel).AsSingle().NonLazy();
            // MultiplayerConnection injects AgoraManager, and the container resolves that
            // dependency from the binding on the next line.
            Container.Bind<MultiplayerConnection>().FromComponentInNewPrefab(_multiplayerConnection).AsSingle().NonLazy();
            Container.Bind<AgoraManager>().FromComponentInNewPrefab(_agoraManager).AsSingle().NonLazy();
            Container.Bind<FmetpStreamBroadcaster>().FromComponentInNewPrefab(_fmetpStreamBroadcaster).AsSingle().NonLazy();

            // Bound without interfaces, so only the concrete type can be injected.
            Container.Bind<AgoraEventHandler>().AsSingle().NonLazy();
            // BindInterfacesAndSelfTo also registers this class under the interfaces it
            // implements.
            Container.BindInterfacesAndSelfTo<SharedFilesChangeTracker>().AsSingle().NonLazy();
        }
    }
}
