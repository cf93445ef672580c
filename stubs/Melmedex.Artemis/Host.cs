// Stand-in for the Melmedex Artemis platform's host: it loads a module the way the platform does (configuration,
// services, the provider's registration), hands operations their handlers, and keeps what modules log.
using System;
using System.Collections.Generic;
using System.IO;
using Melmedex.Artemis.Common;
using Melmedex.Artemis.Logging;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Providers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Melmedex.Artemis.Hosting
{
    public sealed class ModuleHost : IDisposable
    {
        private readonly ServiceProvider _services;
        private readonly List<string> _log = new();

        /// <param name="workDirectory">The folder for operation outputs ("output") and logs ("logs").</param>
        /// <param name="provider">The module to load.</param>
        /// <param name="configuration">The host's configuration, as "Section:Key" pairs.</param>
        public ModuleHost(string workDirectory, IModuleProvider provider, IDictionary<string, string> configuration)
        {
            Files = new FileManager(Path.Combine(workDirectory, "output"));
            var config = new ConfigurationBuilder().AddInMemoryCollection(configuration).Build();
            var services = new ServiceCollection()
                .AddLogging(builder => builder.AddProvider(new Recorder(_log)).SetMinimumLevel(LogLevel.Debug))
                .AddSingleton<IConfiguration>(config)
                .AddSingleton<IFileManager>(Files)
                .Configure<LoggingOptions>(o => o.LogDirectory = Path.Combine(workDirectory, "logs"));
            provider.Register(new ConfigContainer(services, config));
            _services = services.BuildServiceProvider();
            Logger = _services.GetRequiredService<ILoggerFactory>().CreateLogger(provider.Identifier);
        }

        public IServiceProvider Services => _services;

        public FileManager Files { get; }

        public ILogger Logger { get; }

        /// <summary>What the modules logged, as "Level: message" lines.</summary>
        public IReadOnlyList<string> Log
        {
            get
            {
                lock (_log)
                {
                    return _log.ToArray();
                }
            }
        }

        public T Get<T>() => _services.GetRequiredService<T>();

        /// <summary>Makes the operation that the registered handler runs in the context.</summary>
        public IOperation Execute<TOperation>(TOperation operation, OperationContext context) =>
            Get<IOperationHandler<TOperation>>().Execute(operation, context);

        /// <summary>Disposes the module's services, which unloads their instances.</summary>
        public void Dispose() => _services.Dispose();

        private sealed class Recorder : ILoggerProvider, ILogger
        {
            private readonly List<string> _log;

            public Recorder(List<string> log) => _log = log;

            public ILogger CreateLogger(string categoryName) => this;

            public void Dispose()
            {
            }

            public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                lock (_log)
                {
                    _log.Add($"{logLevel}: {formatter(state, exception)}{(exception is null ? "" : $" ({exception.Message})")}");
                }
            }
        }
    }
}
