// Stand-in for Prism's navigation contracts (Prism.Regions). Views are WPF and are not shown here: the
// region manager keeps what was asked of it and answers whether the target was registered.
namespace Prism.Regions
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    public class NavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> entries = new List<KeyValuePair<string, object>>();

        public object this[string key] => this.entries.Find(e => e.Key == key).Value;

        public void Add(string key, object value) => this.entries.Add(new KeyValuePair<string, object>(key, value));

        public bool ContainsKey(string key) => this.entries.Exists(e => e.Key == key);

        /// <summary>
        /// GetValue only casts: a missing key gives null, and a type mismatch throws. Prism
        /// converts the value to T and gives the type's default for a missing key.
        /// </summary>
        public T GetValue<T>(string key) => (T)this[key];

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => this.entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    public class NavigationContext
    {
        public NavigationContext(Uri uri, NavigationParameters parameters)
        {
            this.Uri = uri;
            this.Parameters = parameters ?? new NavigationParameters();
        }

        public Uri Uri { get; }

        public NavigationParameters Parameters { get; }
    }

    public class NavigationResult
    {
        public NavigationResult(NavigationContext context, bool? result)
        {
            this.Context = context;
            this.Result = result;
        }

        public NavigationContext Context { get; }

        public bool? Result { get; }
    }

    public interface IRegion
    {
        string Name { get; }
    }

    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
    }

    /// <summary>The regions of a region manager. The views that declare regions are WPF; here a region is made when first named.</summary>
    public class RegionCollection : IRegionCollection
    {
        private readonly Dictionary<string, IRegion> regions = new Dictionary<string, IRegion>();

        public IRegion this[string regionName]
        {
            get
            {
                if (!this.regions.TryGetValue(regionName, out var region))
                {
                    this.regions[regionName] = region = new Region(regionName);
                }

                return region;
            }
        }

        public IEnumerator<IRegion> GetEnumerator() => this.regions.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        private sealed class Region : IRegion
        {
            public Region(string name) => this.Name = name;

            public string Name { get; }
        }
    }

    /// <summary>Keeps the view names registered for navigation and the requests made.</summary>
    public class RegionManager : IRegionManager
    {
        /// <summary>
        /// The set is static, so a name registered by any container stays for the rest of the
        /// program run and every manager sees it.
        /// </summary>
        public static ISet<string> NavigationTargets { get; } = new HashSet<string>();

        public List<(string Region, string Source)> Requests { get; } = new List<(string Region, string Source)>();

        public IRegionCollection Regions { get; } = new RegionCollection();

        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            this.Requests.Add((regionName, source));
            var context = new NavigationContext(new Uri(source, UriKind.Relative), navigationParameters);
            // No view is created or shown. The callback runs at once, with Result true only for a
            // name added by RegisterForNavigation, and the parameters reach no view.
            navigationCallback?.Invoke(new NavigationResult(context, NavigationTargets.Contains(source)));
        }
    }
}

namespace Prism.Ioc
{
    using Prism.Regions;

    public static class NavigationRegistrationExtensions
    {
        /// <summary>Registers a view for navigation under a name, with the view model it binds to.</summary>
        public static void RegisterForNavigation<TView, TViewModel>(this IContainerRegistry containerRegistry, string name)
        {
            containerRegistry.Register<TView>(name);
            containerRegistry.Register(typeof(TViewModel), typeof(TViewModel));
            RegionManager.NavigationTargets.Add(name);
        }
    }
}
