/*
 * ScriptableObject installer that can be created from the editor asset menu. It binds its
 * serialized AvatarCollectionConfig asset into the Zenject container, so any class that injects it
 * receives that asset instance.
 */
using Prirarix.Runtime.Configs;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.Installers
{
    [CreateAssetMenu(fileName = "ProjectConfigInstaller", menuName = "Prirarix/Configs/Installers/ProjectConfigInstaller")]
    public class ProjectConfigInstaller : ScriptableObjectInstaller
    {
        [SerializeField] private AvatarCollectionConfig _avatarCollectionConfig;

        public override void InstallBindings()
        {
            Container.BindInstances(_avatarCollectionConfig);
        }
    }
}
