/*
 * ScriptableObject installer, created from the editor asset menu, that binds its serialized
 * PrirarixAppSettings asset. AsCached reuses that one instance for every request, which is how
 * MultiplayerConnection gets its injected settings.
 */
using Prirarix.Runtime.Configs;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.Installers
{
    [CreateAssetMenu(fileName = "ScreenSharingSceneConfigInstaller", menuName = "Prirarix/Configs/Installers/ScreenSharingSceneConfigInstaller")]
    public class ScreenSharingSceneConfigInstaller : ScriptableObjectInstaller
    {
        [SerializeField] private PrirarixAppSettings _prirarixAppSettings;

        public override void InstallBindings()
        {
            Container.BindInstance(_prirarixAppSettings).AsCached();
        }
    }
}
