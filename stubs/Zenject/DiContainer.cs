// Stand-in for Zenject's container (DiContainer, InjectAttribute and the binding chain), written
// from this project's callers: a small working dependency injection container.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Zenject
{
    /// <summary>
    /// Marks a field (private ones too, also in base classes) or a method for injection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method)]
    public class InjectAttribute : Attribute
    {
    }

    /// <summary>
    /// One binding: the types it answers for and the single instance it keeps (given, made from a
    /// prefab, or constructed).
    /// </summary>
    public class BindInfo
    {
        internal Type[] Contracts;
        internal Type Concrete;
        internal object Instance;
        internal Component Prefab;
        internal bool IsNonLazy;

        public BindInfo FromInstance(object instance)
        {
            Instance = instance;
            return this;
        }

        public BindInfo FromComponentInNewPrefab(Component prefab)
        {
            Prefab = prefab;
            return this;
        }

        /// <summary>
        /// Every binding keeps one instance, so AsSingle and AsCached only continue the chain.
        /// </summary>
        public BindInfo AsSingle() => this;

        public BindInfo AsCached() => this;

        public void NonLazy() => IsNonLazy = true;
    }

    /// <summary>
    /// A container with an optional parent: a type not bound here is resolved by the parent, never
    /// the other way round. An instance is registered before its fields are injected, so field
    /// cycles resolve; [Inject] methods and the activation of prefab clones wait until the outermost
    /// injection is done, so they see every field set.
    /// </summary>
    public class DiContainer
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static int _depth;
        private static readonly List<Action> _methods = new List<Action>();
        private static readonly List<GameObject> _activations = new List<GameObject>();
        private readonly DiContainer _parent;
        private readonly List<BindInfo> _bindings = new List<BindInfo>();

        public DiContainer(DiContainer parent = null)
        {
            _parent = parent;
        }

        public BindInfo Bind<T>() => Add(typeof(T), typeof(T));

        /// <summary>
        /// Binds T and every interface it implements to one instance.
        /// </summary>
        public BindInfo BindInterfacesAndSelfTo<T>() => Add(typeof(T), new[] { typeof(T) }.Concat(typeof(T).GetInterfaces()).ToArray());

        public BindInfo BindInstance<T>(T instance) => Bind<T>().FromInstance(instance);

        /// <summary>
        /// Binds each instance by its concrete type.
        /// </summary>
        public void BindInstances(params object[] instances)
        {
            foreach (object instance in instances)
            {
                Add(instance.GetType(), instance.GetType()).FromInstance(instance);
            }
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            BindInfo info = _bindings.FirstOrDefault(b => b.Contracts.Contains(type));
            if (info == null)
            {
                return _parent != null ? _parent.Resolve(type) : throw new InvalidOperationException("Zenject: nothing is bound to " + type);
            }
            return info.Instance ?? Make(info);
        }

        /// <summary>
        /// Injects the given objects and, if asked, makes the NonLazy bindings; then runs the queued
        /// [Inject] methods and activates the queued prefab clones.
        /// </summary>
        internal void Install(IEnumerable<object> targets, bool makeNonLazy)
        {
            _depth++;
            foreach (object target in targets)
            {
                for (Type type = target.GetType(); type != null; type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(Flags).Where(f => f.IsDefined(typeof(InjectAttribute), false)))
                    {
                        field.SetValue(target, Resolve(field.FieldType));
                    }
                    foreach (MethodInfo method in type.GetMethods(Flags).Where(m => m.IsDefined(typeof(InjectAttribute), false)))
                    {
                        _methods.Add(() => method.Invoke(target, method.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray()));
                    }
                }
            }
            // Checked one by one: making one binding's instance may already make a later one's.
            foreach (BindInfo info in _bindings.Where(b => makeNonLazy && b.IsNonLazy && b.Instance == null))
            {
                Make(info);
            }
            _depth--;
            while (_depth == 0 && _methods.Count + _activations.Count > 0)
            {
                if (_methods.Count > 0)
                {
                    Action method = _methods[0];
                    _methods.RemoveAt(0);
                    method();
                }
                else
                {
                    _activations[0].SetActive(true);
                    _activations.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Disposes the IDisposable singletons bound here (bound with their interfaces).
        /// </summary>
        internal void Dispose()
        {
            foreach (BindInfo info in _bindings.Where(b => b.Instance != null && b.Contracts.Contains(typeof(IDisposable))))
            {
                ((IDisposable)info.Instance).Dispose();
            }
        }

        private BindInfo Add(Type concrete, params Type[] contracts)
        {
            var info = new BindInfo { Concrete = concrete, Contracts = contracts };
            _bindings.Add(info);
            return info;
        }

        /// <summary>
        /// Makes the binding's instance: a clone of the prefab, instantiated while inactive, its
        /// hierarchy injected and activated afterwards; or a new object with its fields injected.
        /// </summary>
        private object Make(BindInfo info)
        {
            if (info.Prefab == null)
            {
                info.Instance = Activator.CreateInstance(info.Concrete);
                Install(new[] { info.Instance }, false);
                return info.Instance;
            }
            GameObject prefab = info.Prefab.gameObject;
            bool active = prefab.activeSelf;
            prefab.SetActive(false);
            Component clone = Object.Instantiate(info.Prefab);
            prefab.SetActive(active);
            info.Instance = clone;
            _activations.Add(clone.gameObject);
            Install(clone.GetComponentsInChildren<MonoBehaviour>(true), false);
            return clone;
        }
    }
}
