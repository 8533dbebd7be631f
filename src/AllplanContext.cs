/*
 * Runs code in a separate AppDomain named after the given Allplan file. The domain shares the
 * current domain's base directory and config file but resolves missing assemblies from the folder
 * holding that file. Create<T> builds objects there and returns proxies, and Dispose unloads the
 * domain, after which those proxies can no longer be used.
 */
using System;
using System.IO;
using System.Reflection;

namespace Peldafen.Alm.App.Models
{
    [Serializable]
    public class AllplanContext : IDisposable
    {
        private bool _disposed;
        private readonly string _allplanPath;
        private AppDomain _allplanDomain;

        public AllplanContext(string allplanPath)
        {
            _allplanPath = allplanPath;
            CreateDomain();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public T Create<T>() where T : MarshalByRefObject
        {
            var type = typeof(T);
            // T must be a MarshalByRefObject, so the caller gets a proxy and each call runs inside
            // the other domain.
            return (T)_allplanDomain.CreateInstanceAndUnwrap(
                type.Assembly.FullName,
                type.FullName);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) 
            {
                return;
            }

            if (disposing)
            {
                // Only the explicit Dispose path unloads; the class has no finalizer, so an
                // undisposed context keeps its domain loaded.
                AppDomain.Unload(_allplanDomain);
                _allplanDomain = null;
            }

            _disposed = true;
        }

        private void CreateDomain()
        {
            var setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                DisallowBindingRedirects = false,
                DisallowCodeDownload = true,
                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
            };

            // A path ending in "Allplan_2022.exe" gives the domain name "Allplan_2022".
            var domainName = Path.GetFileNameWithoutExtension(_allplanPath);
            _allplanDomain = AppDomain.CreateDomain(domainName, null, setup);
            // The handler is attached to the other domain's event, and the class is [Serializable]
            // so a copy of this object, carrying _allplanPath, can handle resolution there.
            _allplanDomain.AssemblyResolve += ResolveAssembly;
        }

        private Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            var directory = Path.GetDirectoryName(_allplanPath);
            var assemblyFileName = new AssemblyName(args.Name).Name;

            var path = Path.Combine(directory, $"{assemblyFileName}.dll");
            if (!File.Exists(path))
            {
                path = Path.Combine(directory, $"{assemblyFileName}.exe");
            }

            if (!File.Exists(path))
            {
                return null;
            }

            return Assembly.LoadFrom(path);
        }
    }
}
