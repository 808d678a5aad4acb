// Stand-in for Zenject's installers (MonoInstaller, ScriptableObjectInstaller), written from this
// project's callers.
using UnityEngine;

namespace Zenject
{
    /// <summary>
    /// An installer on a GameObject; its context sets Container and calls InstallBindings.
    /// </summary>
    public abstract class MonoInstaller : MonoBehaviour
    {
        protected internal DiContainer Container;

        public abstract void InstallBindings();

        public virtual void Start()
        {
        }
    }

    /// <summary>
    /// An installer asset; its context sets Container and calls InstallBindings.
    /// </summary>
    public abstract class ScriptableObjectInstaller : ScriptableObject
    {
        protected internal DiContainer Container;

        public abstract void InstallBindings();
    }
}
