// Stand-in of the drainage platform that loads the module (not the real platform): the module base
// class, its setup and start contexts, the configurator registrations, and the core module that
// registers the platform's services.
using System.Reflection;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.Entities.Reservoirs;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.SpecializedRepositories;
using Lordetro.Em2s.Application.Web.API.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Influx.Module
{
    public abstract class InfluxModule
    {
        public virtual void Setup(ConfigurationApplicationModuleSetup setup) { }

        public virtual void Setup(ExecutionApplicationModuleSetup setup) { }

        public virtual void Starting(IExecutionApplicationModuleStartingContext context) { }

        protected virtual void OnInitialize(RuntimeInitializationContext context) { }

        protected virtual void OnConfigureMvc(IMvcBuilder builder) { }

        internal void Initialize(RuntimeInitializationContext context) => OnInitialize(context);

        internal void ConfigureMvc(IMvcBuilder builder) => OnConfigureMvc(builder);
    }

    /// <summary>The platform's core: registers the services that the other modules use.</summary>
    public class InfluxCoreModule : InfluxModule
    {
        protected override void OnInitialize(RuntimeInitializationContext context)
        {
            context.Services
                .AddSingleton<EntityStore>().AddSingleton<IExecutionEntityStore>(sp => sp.GetRequiredService<EntityStore>())
                .AddSingleton<InfluxContext>().AddSingleton<IInfluxContext>(sp => sp.GetRequiredService<InfluxContext>())
                .AddSingleton<HydraulicEventStore>()
                .AddSingleton<IHydraulicEventRepository>(sp => sp.GetRequiredService<HydraulicEventStore>())
                .AddSingleton<IHydraulicEventManager>(sp => sp.GetRequiredService<HydraulicEventStore>())
                .AddSingleton<RainEventRepository>().AddSingleton<IRainEventRepository>(sp => sp.GetRequiredService<RainEventRepository>())
                .AddSingleton<IHierarchyService, HierarchyService>()
                .AddSingleton<IApplicationSettingsService, ApplicationSettingsService>()
                .AddSingleton<IClientTimeZoneService, ClientTimeZoneService>()
                .AddSingleton<InfluxTaskScheduler>().AddSingleton<ITaskRegistrationService>(sp => sp.GetRequiredService<InfluxTaskScheduler>())
                .AddHostedService(sp => sp.GetRequiredService<InfluxTaskScheduler>());
        }
    }
}

namespace FendaVia.Em2s.Runtime
{
    public class RuntimeFeatures
    {
        private readonly Dictionary<Type, object> features = [];

        public T Get<T>() where T : new()
        {
            if (!features.TryGetValue(typeof(T), out var feature))
            {
                features[typeof(T)] = feature = new T();
            }
            return (T)feature;
        }
    }

    public class RuntimeInitializationContext(IServiceCollection services, RuntimeFeatures features)
    {
        public IServiceCollection Services { get; } = services;

        public RuntimeFeatures Features { get; } = features;
    }
}

namespace FendaVia.Em2s.Execution
{
    public class ExecutionApplicationModuleSetup(IServiceCollection services)
    {
        /// <summary>The service is built from the loaded entity store when it is first asked for.</summary>
        public void RegisterEntityStoreService<TService, TImplementation>() where TService : class where TImplementation : class, TService
            => services.AddSingleton<TService, TImplementation>();
    }

    public interface IExecutionApplicationModuleStartingContext
    {
        IExecutionEntityStore EntityStore { get; }

        T GetService<T>();
    }

    public class ExecutionApplicationModuleStartingContext(IExecutionEntityStore entityStore, IServiceProvider services) : IExecutionApplicationModuleStartingContext
    {
        public IExecutionEntityStore EntityStore { get; } = entityStore;

        public T GetService<T>() => services.GetRequiredService<T>();
    }
}

namespace Lordetro.Em2s.Application.BuildingBlocks.Modularity
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute(Type moduleType) : Attribute
    {
        public Type ModuleType { get; } = moduleType;
    }

    public static class ModuleRegistrationMediator
    {
        internal static List<string> ClientModuleNames { get; } = [];

        public static void RegisterClientModuleName(string name)
        {
            lock (ClientModuleNames)
            {
                if (!ClientModuleNames.Contains(name))
                {
                    ClientModuleNames.Add(name);
                }
            }
        }
    }
}

namespace Lordetro.Em2s.Application.Configurator
{
    public class ConfiguratorOptions
    {
        internal List<Type> EntityTypes { get; } = [];

        internal List<Type> SingletonEntities { get; } = [];

        internal List<Type> AttachedProperties { get; } = [];

        internal List<Type> TreeBuilders { get; } = [];

        internal List<Type> FormBuilders { get; } = [];

        internal List<Type> AutoConfigurators { get; } = [];

        public void RegisterObjectEntitiesFromAssembly(Assembly assembly)
            => EntityTypes.AddRange(assembly.GetTypes().Where(t => !t.IsAbstract && typeof(EntityBase).IsAssignableFrom(t)));

        public void RegisterSingletonEntity<T>() where T : EntityBase, new() => SingletonEntities.Add(typeof(T));

        public void RegisterAttachedProperty<TOwner, TProperty>() where TProperty : new() => AttachedProperties.Add(typeof(TProperty));

        public void RegisterConfiguratorTreeBuilder<T>() where T : Lordetro.Em2s.Configuration.Services.IConfigurationTreeServiceBuilder, new() => TreeBuilders.Add(typeof(T));

        public void RegisterConfiguratorFormMetadataBuilder<T>() where T : Lordetro.Em2s.Configuration.Services.IFormMetadataBuilder, new() => FormBuilders.Add(typeof(T));

        public void RegisterAutoConfigurator<T>() where T : IConfigurationVersionAutoConfigurator, new() => AutoConfigurators.Add(typeof(T));
    }

    public static class ConfiguratorFeature
    {
        public static void Configurator(this RuntimeFeatures features, Action<ConfiguratorOptions> configure) => configure(features.Get<ConfiguratorOptions>());
    }
}
