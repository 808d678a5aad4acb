// Stand-in for Zenject's ProjectContext and SceneContext, in a shape of its own for the start
// (host/), which builds in code what Unity scenes would hold.
using UnityEngine;

namespace Zenject
{
    /// <summary>
    /// A context: a container, its installers and the root GameObject holding the context's own
    /// objects, which the start keeps inactive until Install. Install sets each installer's
    /// Container, runs InstallBindings (ScriptableObject installers, then MonoInstallers), injects
    /// every MonoBehaviour under the root, makes the NonLazy bindings (prefab clones are made
    /// inactive, injected, then activated), and finally activates the root, so the root's objects
    /// get Awake and OnEnable with their fields set. Dispose disposes the context's IDisposable
    /// singletons (the start disposes the scene before the project).
    /// </summary>
    public abstract class Context
    {
        public readonly DiContainer Container;
        private readonly GameObject _root;
        private readonly MonoInstaller[] _monoInstallers;
        private readonly ScriptableObjectInstaller[] _scriptableObjectInstallers;

        protected Context(DiContainer parent, GameObject root, MonoInstaller[] monoInstallers, ScriptableObjectInstaller[] scriptableObjectInstallers)
        {
            Container = new DiContainer(parent);
            _root = root;
            _monoInstallers = monoInstallers;
            _scriptableObjectInstallers = scriptableObjectInstallers;
        }

        public void Install()
        {
            foreach (ScriptableObjectInstaller installer in _scriptableObjectInstallers)
            {
                installer.Container = Container;
                installer.InstallBindings();
            }
            foreach (MonoInstaller installer in _monoInstallers)
            {
                installer.Container = Container;
                installer.InstallBindings();
            }
            Container.Install(_root.GetComponentsInChildren<MonoBehaviour>(true), true);
            _root.SetActive(true);
        }

        public void Dispose() => Container.Dispose();
    }

    /// <summary>
    /// The project-wide context; its container is the parent of the scene's.
    /// </summary>
    public class ProjectContext : Context
    {
        public ProjectContext(GameObject root, MonoInstaller[] monoInstallers, ScriptableObjectInstaller[] scriptableObjectInstallers)
            : base(null, root, monoInstallers, scriptableObjectInstallers)
        {
        }
    }

    /// <summary>
    /// A scene's context; what it cannot resolve it asks the project context for.
    /// </summary>
    public class SceneContext : Context
    {
        public SceneContext(ProjectContext project, GameObject root, MonoInstaller[] monoInstallers, ScriptableObjectInstaller[] scriptableObjectInstallers)
            : base(project.Container, root, monoInstallers, scriptableObjectInstallers)
        {
        }
    }
}
