// Stand-in for Prism's container abstractions (Prism.Ioc): hands registration and resolution on to the Unity container.
namespace Prism.Ioc
{
    using System;
    using Unity;
    using Unity.Injection;
    using Unity.Lifetime;

    public interface IContainerProvider
    {
        object Resolve(Type type);

        T Resolve<T>();
    }

    public interface IContainerRegistry
    {
        IContainerRegistry Register(Type from, Type to);

        IContainerRegistry Register(Type type, Func<object> factoryMethod);

        IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom;

        IContainerRegistry Register<T>(string name);

        IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom;

        IContainerRegistry RegisterInstance<T>(T instance);

        bool IsRegistered<T>();
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }

    /// <summary>The container of the running program.</summary>
    public static class ContainerLocator
    {
        public static IContainerExtension Container { get; private set; }

        /// <summary>
        /// This stub takes the container itself; Prism's SetContainerExtension takes a factory that
        /// the locator calls for the container.
        /// </summary>
        public static void SetContainerExtension(IContainerExtension container) => Container = container;
    }

    /// <summary>The container, on the Unity package.</summary>
    public sealed class UnityContainerExtension : IContainerExtension
    {
        public UnityContainerExtension()
        {
            this.Instance = new UnityContainer();
            this.Instance.RegisterInstance<IContainerProvider>(this);
            this.Instance.RegisterInstance<IContainerRegistry>(this);
            this.Instance.RegisterInstance<IContainerExtension>(this);
        }

        public IUnityContainer Instance { get; }

        public object Resolve(Type type) => this.Instance.Resolve(type);

        public T Resolve<T>() => this.Instance.Resolve<T>();

        public IContainerRegistry Register(Type from, Type to)
        {
            this.Instance.RegisterType(from, to);
            return this;
        }

        public IContainerRegistry Register(Type type, Func<object> factoryMethod)
        {
            this.Instance.RegisterFactory(type, _ => factoryMethod());
            return this;
        }

        public IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom => this.Register(typeof(TFrom), typeof(TTo));

        public IContainerRegistry Register<T>(string name)
        {
            this.Instance.RegisterType(typeof(object), typeof(T), name);
            return this;
        }

        public IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            this.Instance.RegisterType(typeof(TFrom), typeof(TTo), new ContainerControlledLifetimeManager());
            return this;
        }

        public IContainerRegistry RegisterInstance<T>(T instance)
        {
            this.Instance.RegisterInstance(instance);
            return this;
        }

        public bool IsRegistered<T>() => this.Instance.IsRegistered(typeof(T));
    }
}
