// Stand-in for Prism's module contracts (Prism.Modularity).
namespace Prism.Modularity
{
    using System;
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }

    /// <summary>Names a module that must be initialized before the one it decorates.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(string moduleName) => this.ModuleName = moduleName;

        public string ModuleName { get; }
    }
}
