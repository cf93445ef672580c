using Microsoft.Extensions.DependencyInjection;

using Melmedex.Artemis.Module.Contracts.Handlers.Operations;

using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Melmedex.Artemis.Proxy.Dalbero.Handlers.Operations;
using Melmedex.Artemis.Proxy.Dalbero.Instance.Mesh;
using Melmedex.Artemis.Proxy.Dalbero.Stores;
using Melmedex.Artemis.Module.Contracts.Stores;
using Melmedex.Artemis.Proxy.Dalbero.Views;
using Melmedex.Artemis.Rules.Contracts;

using Melmedex.Artemis.Proxy.Module.Contracts.Handlers.Initialization;
using Melmedex.Artemis.Proxy.Dalbero.Handlers.Initialization;
using Melmedex.Artemis.Proxy.Dalbero.Instance;
using Melmedex.Artemis.Proxy.Dalbero.Post;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;

namespace Melmedex.Artemis.Proxy.Dalbero.Composition {

    /// <summary>
    /// Defines a static class with a single method to register all dalbero-specific implementation dependencies.
    /// The other assemblies (for dalbero) should have a class <see cref="ModuleActivator"/> that uses this method to 
    /// inject their dependencies into the backend assembly.
    /// </summary>
    public static class DalberoModule {

        /// <summary>
        /// This defines an extension method on the IServiceCollection type. It is used to register
        /// the dalbero-specific assembly into the backend.
        /// </summary>
        public static IServiceCollection AddDalberoModule(this IServiceCollection services) {
            // Operation handlers are scoped, so each DI scope gets its own handler. Note that
            // EvaluateResultsOperationFactory is registered as the handler for
            // EvaluateResultsOperation.
            services.AddScoped<IOperationHandler<SolveOperation>, SolveOperationHandler>();
            services.AddScoped<IOperationHandler<MeshOperation>, GenerateMeshOperationHandler>();
            services.AddScoped<IOperationHandler<SaveSolveInputFileOperation>, ExportProjectOperationHandler>();
            services.AddScoped<IOperationHandler<EvaluateResultsOperation>, EvaluateResultsOperationFactory>();

            // simulation initialization
            services.AddScoped<ISettingInitializationHandler, StaticSettingsInitializationHandler>();

            // instance management
            services.AddSingleton<IDalberoInstanceFactory, DalberoInstanceFactory>();
            // The instance factory and managers are singletons, so every scope shares the same
            // managers and the instances they hold. They must not depend on scoped services such
            // as the handlers above.
            services.AddSingleton<IDalberoInstanceManager, DalberoInstanceManager>();
            services.AddSingleton<IDalberoMeshInstanceManager, DalberoMeshInstanceManager>();

            // store
            services.AddScoped<IStore<IMeshView>, DalberoMeshStore>();

            // rules
            RuleRegistryUtils.AddSimulationRulesAsServices(services, typeof(DalberoModule).Assembly);
            // Returns the same collection so registrations can be chained.
            return services;
        }
    }
}
