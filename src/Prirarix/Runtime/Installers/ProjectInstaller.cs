using Prirarix.Runtime.AvatarCreator;
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.FileSharing;
using Prirarix.Runtime.UI;
using Prirarix.Runtime.Utils;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.Installers
{
    public class ProjectInstaller : MonoInstaller
    {
        [Header("Prefabs")]
        [SerializeField] private PopupPanel _popupPanel;
        [SerializeField] private ProgressIndicatorCanvas _progressIndicatorCanvas;
        [SerializeField] private LogCanvas _logCanvas;

        /// <summary>
        /// Every binding is NonLazy, so each object is created when the container is built rather
        /// than on first injection.
        /// </summary>
        public override void InstallBindings()
        {
            // FromComponentInNewPrefab instantiates the prefab once and binds its component, and
            // AsSingle shares that one instance with every consumer.
            Container.Bind<PopupPanel>().FromComponentInNewPrefab(_popupPanel).AsSingle().NonLazy();
            Container.Bind<ProgressIndicatorCanvas>().FromComponentInNewPrefab(_progressIndicatorCanvas).AsSingle().NonLazy();
            Container.Bind<LogCanvas>().FromComponentInNewPrefab(_logCanvas).AsSingle().NonLazy();

            // BindInterfacesAndSelfTo lets consumers inject either the concrete service or any
            // interface it implements, and both resolve to the same single instance.
            Container.BindInterfacesAndSelfTo<FirebaseService>().AsSingle().NonLazy();
            Container.BindInterfacesAndSelfTo<FirebaseAuthService>().AsSingle().NonLazy();
            Container.BindInterfacesAndSelfTo<FirebaseFirestoreService>().AsSingle().NonLazy();
            Container.BindInterfacesAndSelfTo<FirebaseDatabaseService>().AsSingle().NonLazy();
            Container.BindInterfacesAndSelfTo<FirebaseStorageService>().AsSingle().NonLazy();
            Container.BindInterfacesAndSelfTo<ReadyPlayerMeAuthService>().AsSingle().NonLazy();
            Container.BindInterfacesAndSelfTo<LocalFilesManageService>().AsSingle().NonLazy();
            Container.BindInterfacesAndSelfTo<UserDataChangeTracker>().AsSingle().NonLazy();
            
            Container.BindInterfacesAndSelfTo<ReadyPlayerMeService>().AsSingle().NonLazy();
        }

        private void Awake()
        {
            // Runs in Awake, before Start, where Firebase initialization follows.
            AudioDeviceManager.AudioDeviceManagerWrapper.Initialize();
        }

        public override void Start()
        {
            base.Start();

            // Resolve returns the singleton bound above, so Initialize runs on the same
            // FirebaseService instance the other services had injected.
            FirebaseService firebaseController = Container.Resolve<FirebaseService>();
            firebaseController.Initialize();
        }
    }
}
