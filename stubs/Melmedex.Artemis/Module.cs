// Stand-in for the Melmedex Artemis platform: what a plug-in module registers with (providers, instance managers,
// stores, persisted directories) and the shared helpers (ini files, a disposable semaphore).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Melmedex.Artemis.Common
{
    /// <summary>Finds the directories that earlier operations persisted.</summary>
    public interface IFileManager
    {
        bool TryGetPersistedDirectory(Guid id, PersistenceKey key, out IPersistedDirectory directory);
    }

    /// <summary>Persisted directories under one root folder: a folder per operation id, and in it a folder per key.</summary>
    public class FileManager : IFileManager
    {
        private readonly string _root;

        public FileManager(string root) => _root = root;

        public IPersistedDirectoryRoot CreateRoot() => new PersistedDirectoryRoot(Guid.NewGuid(), _root);

        public bool TryGetPersistedDirectory(Guid id, PersistenceKey key, out IPersistedDirectory directory)
        {
            var path = PersistedDirectoryRoot.PathOf(_root, id, key);
            directory = Directory.Exists(path) ? new PersistedDirectory(id, path) : null;
            return directory is not null;
        }

        private record PersistedDirectory(Guid Id, string Path) : IPersistedDirectory;

        private record PersistedDirectoryRoot(Guid Id, string Root) : IPersistedDirectoryRoot
        {
            public static string PathOf(string root, Guid id, PersistenceKey key) => System.IO.Path.Combine(root, id.ToString("N"), key.Name);

            public IPersistedDirectory GetOrCreateDirectory(PersistenceKey key) =>
                new PersistedDirectory(Id, Directory.CreateDirectory(PathOf(Root, Id, key)).FullName);
        }
    }
}

namespace Melmedex.Artemis.Common.Attributes
{
    /// <summary>Holds the platform's common attributes; the Dalbero proxy uses none of them.</summary>
    internal static class CommonAttributes
    {
    }
}

namespace Melmedex.Artemis.Common.Util
{
    /// <summary>Reads and writes key=value files.</summary>
    public static class IniUtil
    {
        public static Dictionary<string, string> ReadFile(string path) =>
            File.ReadAllLines(path)
                .Select(line => line.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());

        public static void WriteFile(IEnumerable<KeyValuePair<string, string>> values, string path) =>
            File.WriteAllLines(path, values.Select(pair => $"{pair.Key}={pair.Value}"));
    }

    public static class EnumerableExtensions
    {
        public static bool TryFindFirst<T>(this IEnumerable<T> source, Func<T, bool> predicate, out T found)
        {
            foreach (var item in source)
            {
                if (predicate(item))
                {
                    found = item;
                    return true;
                }
            }

            found = default;
            return false;
        }
    }
}

namespace Melmedex.Artemis.Common.Threading
{
    /// <summary>A semaphore whose wait gives an <see cref="IDisposable"/> that releases it.</summary>
    public sealed class DisposableSemaphore
    {
        private readonly SemaphoreSlim _semaphore;

        public DisposableSemaphore(int count) => _semaphore = new SemaphoreSlim(count, count);

        public async Task<IDisposable> WaitAsync()
        {
            await _semaphore.WaitAsync();
            return new Releaser(_semaphore);
        }

        private sealed class Releaser : IDisposable
        {
            private SemaphoreSlim _semaphore;

            public Releaser(SemaphoreSlim semaphore) => _semaphore = semaphore;

            public void Dispose() => Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }
}

namespace Melmedex.Artemis.Logging
{
    public class LoggingOptions
    {
        public string LogDirectory { get; set; }
    }
}

namespace Melmedex.Artemis.Module.Contracts
{
    public enum ModuleIdentifier
    {
        PROXY,
        Solve,
        Mesh,
    }
}

namespace Melmedex.Artemis.Module.Contracts.Attributes
{
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public class OutputInstanceAttribute : Attribute
    {
        public OutputInstanceAttribute(ModuleIdentifier module) => Module = module;

        public ModuleIdentifier Module { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StoreIdentifierAttribute : Attribute
    {
        public StoreIdentifierAttribute(string identifier) => Identifier = identifier;

        public string Identifier { get; }
    }
}

namespace Melmedex.Artemis.Module.Contracts.Attributes.OperationScope
{
    /// <summary>The handler serves simulations with physics options of this type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RequirePhysicsAttribute : Attribute
    {
        public RequirePhysicsAttribute(Type physics) => Physics = physics;

        public Type Physics { get; }
    }

    /// <summary>The handler serves operations that name this module.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RequireModuleAttribute : Attribute
    {
        public RequireModuleAttribute(string module) => Module = module;

        public string Module { get; }
    }
}

namespace Melmedex.Artemis.Module.Contracts.Persistence
{
    public record PersistenceKey(string Name);

    public interface IPersistedDirectory
    {
        Guid Id { get; }

        string Path { get; }
    }

    /// <summary>An operation's output folder; it holds a directory per persistence key, each with the root's id.</summary>
    public interface IPersistedDirectoryRoot
    {
        Guid Id { get; }

        IPersistedDirectory GetOrCreateDirectory(PersistenceKey key);
    }
}

namespace Melmedex.Artemis.Module.Contracts.Instances
{
    public interface ISharedInstance
    {
        Guid Id { get; }
    }

    public interface ISharedInstanceManager<T> where T : ISharedInstance
    {
        BorrowedInstance<T> BorrowInstance(Guid id);

        BorrowedInstance<T> BorrowInstanceOrDefault(Guid id);
    }

    /// <summary>A loan of a shared instance; the manager keeps the instance loaded.</summary>
    public sealed class BorrowedInstance<T> : IDisposable
    {
        public BorrowedInstance(T instance) => Instance = instance;

        public T Instance { get; private set; }

        public void Dispose() => Instance = default;
    }
}

namespace Melmedex.Artemis.Module.Contracts.Instances.Common
{
    using Melmedex.Artemis.Common;

    /// <summary>Keeps instances by id; one that is not loaded is loaded from its persisted directory.
    /// Disposing the manager unloads every instance.</summary>
    public abstract class FileBasedInstanceManager<T> : ISharedInstanceManager<T>, IDisposable where T : class, ISharedInstance
    {
        private readonly IFileManager _fileManager;
        private readonly Dictionary<Guid, T> _instances = new();

        protected FileBasedInstanceManager(IFileManager fileManager) => _fileManager = fileManager;

        public abstract PersistenceKey PersistenceKey { get; }

        public abstract ModuleIdentifier OutputModuleType { get; }

        protected abstract T LoadInstance(IPersistedDirectory outputDirectory);

        protected abstract void UnloadInstance(T instance);

        protected void AddInstance(T instance, IPersistedDirectory outputDirectory)
        {
            lock (_instances)
            {
                _instances[outputDirectory.Id] = instance;
            }
        }

        public BorrowedInstance<T> BorrowInstance(Guid id) =>
            BorrowInstanceOrDefault(id) ?? throw new KeyNotFoundException($"No {typeof(T).Name} {id} is loaded or persisted.");

        public BorrowedInstance<T> BorrowInstanceOrDefault(Guid id)
        {
            lock (_instances)
            {
                if (!_instances.TryGetValue(id, out var instance))
                {
                    if (!_fileManager.TryGetPersistedDirectory(id, PersistenceKey, out var directory))
                    {
                        return null;
                    }

                    instance = _instances[id] = LoadInstance(directory);
                }

                return new BorrowedInstance<T>(instance);
            }
        }

        public void Dispose()
        {
            lock (_instances)
            {
                foreach (var instance in _instances.Values)
                {
                    UnloadInstance(instance);
                }

                _instances.Clear();
            }
        }
    }
}

namespace Melmedex.Artemis.Module.Contracts.Stores
{
    public interface IStore<out T>
    {
        T Get(Guid id);
    }
}

namespace Melmedex.Artemis.Module.Contracts.Stores.Common
{
    /// <summary>A store whose items wrap instances borrowed from an instance manager.</summary>
    public abstract class InstanceBackedStore<TView, TInstance> : IStore<TView> where TInstance : ISharedInstance
    {
        private readonly ISharedInstanceManager<TInstance> _manager;

        protected InstanceBackedStore(ISharedInstanceManager<TInstance> manager) => _manager = manager;

        public TView Get(Guid id) => Wrap(_manager.BorrowInstance(id));

        protected abstract TView Wrap(BorrowedInstance<TInstance> instance);
    }
}

namespace Melmedex.Artemis.Module.Contracts.Providers
{
    public interface IModuleProvider
    {
        string Identifier { get; }

        void Register(IConfigContainer container);
    }

    public interface IModuleRegistrar
    {
        void RegisterInstanceManager<TManager, TInstance>()
            where TManager : class, ISharedInstanceManager<TInstance>
            where TInstance : ISharedInstance;
    }

    public interface IConfigContainer
    {
        IServiceCollection Services { get; }

        IConfiguration Configuration { get; }

        IModuleRegistrar Module { get; }
    }

    /// <summary>What the host hands a module's provider: its services, its configuration and its registrar.</summary>
    public class ConfigContainer : IConfigContainer, IModuleRegistrar
    {
        public ConfigContainer(IServiceCollection services, IConfiguration configuration)
        {
            Services = services;
            Configuration = configuration;
        }

        public IServiceCollection Services { get; }

        public IConfiguration Configuration { get; }

        public IModuleRegistrar Module => this;

        /// <summary>Makes the manager reachable as the instance manager of its instance type.</summary>
        public void RegisterInstanceManager<TManager, TInstance>()
            where TManager : class, ISharedInstanceManager<TInstance>
            where TInstance : ISharedInstance =>
            Services.AddSingleton<ISharedInstanceManager<TInstance>>(sp => sp.GetRequiredService<TManager>());
    }

    public static class ConfigContainerExtensions
    {
        /// <summary>Registers each operation handler of the provider's assembly under the operations it handles.</summary>
        public static void RegisterOperationHandlersInAssembly<TProvider>(this IConfigContainer container, IModuleProvider provider)
        {
            foreach (var type in typeof(TProvider).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
            {
                foreach (var handled in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IOperationHandler<>)))
                {
                    container.Services.TryAddEnumerable(ServiceDescriptor.Scoped(handled, type));
                }
            }
        }
    }
}
