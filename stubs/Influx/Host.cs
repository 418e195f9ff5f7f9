// Stand-in of the drainage platform that loads the module (not the real platform): the host runtime.
// It starts a web app with one module, loads the data file into the entity store, runs the module's
// auto configurators, saves and validates the configuration, and starts the module and its tasks.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.AutoConfigurators;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Module;
using FendaVia.Influx.SpecializedRepositories;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Configuration.Abstractions;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Configuration.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Lordetro.Em2s.Application.Web.API
{
    public static class InfluxHost
    {
        public static int Run(InfluxModule module, string[] args)
        {
            var app = Build(module, args);
            if (app == null)
            {
                return 1;
            }
            app.Run();
            return 0;
        }

        /// <summary>
        /// Builds the web app with the module: <paramref name="args"/> start with the data file, the
        /// rest goes to the web app. Returns null when the configuration has errors.
        /// </summary>
        public static WebApplication Build(InfluxModule module, string[] args, Action<WebApplicationBuilder> configure = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args[1..], ContentRootPath = AppContext.BaseDirectory });
            configure?.Invoke(builder);
            var modules = new List<InfluxModule>();
            AddWithDependencies(module, modules);
            var features = new RuntimeFeatures();
            modules.ForEach(m => m.Initialize(new RuntimeInitializationContext(builder.Services, features)));
            var configurationSetup = new ConfigurationApplicationModuleSetup();
            modules.ForEach(m => m.Setup(configurationSetup));
            var executionSetup = new ExecutionApplicationModuleSetup(builder.Services);
            modules.ForEach(m => m.Setup(executionSetup));
            var mvc = builder.Services.AddControllers().AddApplicationPart(typeof(InfluxHost).Assembly);
            modules.ForEach(m => m.ConfigureMvc(mvc));
            var app = builder.Build();
            app.MapControllers();

            var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(InfluxHost).FullName);
            var configurator = features.Get<ConfiguratorOptions>();
            var store = app.Services.GetRequiredService<EntityStore>();
            DataFileLoader.Load(args[0], app.Services, configurator);
            ModuleRegistrationMediator.ClientModuleNames.ForEach(name => logger.LogInformation("Client module: {Name}", name));
            foreach (var type in configurator.AutoConfigurators)
            {
                ((IConfigurationVersionAutoConfigurator)Activator.CreateInstance(type)).Configure(new AutoConfigurationVersionContext(store));
            }
            LogConfigurator(logger, configurator);
            foreach (var entity in store.Entities)
            {
                entity.Save(new EntitySavingContext());
            }

            var validation = new ValidationContext(store.ReadOnlyEntitySet);
            configurationSetup.Validators.ForEach(v => v.Validate(validation));
            foreach (var entity in store.Entities)
            {
                validation.Validate(entity);
            }
            validation.Warnings.ForEach(w => logger.LogWarning("Validation warning: {Message}", w));
            validation.Errors.ForEach(e => logger.LogError("Validation error: {Message}", e));
            if (validation.Errors.Count > 0)
            {
                logger.LogError("The configuration has {Count} error(s): it is not activated", validation.Errors.Count);
                ((IDisposable)app).Dispose();
                return null;
            }

            foreach (var entity in store.Entities)
            {
                entity.InitializeSimulation(new SimulationInitializationContext());
            }
            var startingContext = new ExecutionApplicationModuleStartingContext(store, app.Services);
            modules.ForEach(m => m.Starting(startingContext));
            return app;
        }

        private static void AddWithDependencies(InfluxModule module, List<InfluxModule> modules)
        {
            foreach (var dependency in module.GetType().GetCustomAttributes<ModuleDependencyAttribute>())
            {
                if (!modules.Any(m => m.GetType() == dependency.ModuleType))
                {
                    AddWithDependencies((InfluxModule)Activator.CreateInstance(dependency.ModuleType), modules);
                }
            }
            modules.Add(module);
        }

        private static void LogConfigurator(ILogger logger, ConfiguratorOptions configurator)
        {
            var tree = new ConfigurationTreeService();
            configurator.TreeBuilders.ForEach(t => ((IConfigurationTreeServiceBuilder)Activator.CreateInstance(t)).Configure(tree));
            foreach (var (node, parent) in tree.Nodes)
            {
                logger.LogInformation("Configurator node '{Node}' under '{Parent}': {Content}", node.DisplayName?.ToString() ?? node.Name, parent.DisplayName?.ToString() ?? parent.Name,
                    node.EntityType == null
                        ? $"container{(node.ShowInAdvancedSection ? " in the advanced section" : "")}"
                        : $"{node.EntityType.Name}, creation {(node.AllowEntityCreation ? "allowed" : "denied")}, deletion {(node.AllowEntityDeletion ? "allowed" : "denied")}");
            }

            var forms = new FormMetadataService();
            configurator.FormBuilders.ForEach(t => ((IFormMetadataBuilder)Activator.CreateInstance(t)).Configure(forms));
            foreach (var form in forms.Forms)
            {
                logger.LogInformation("Configurator form {Type}: shown [{Shown}], read-only [{ReadOnly}], hidden [{Hidden}]",
                    form.Type.Name, string.Join(", ", form.Shown), string.Join(", ", form.ReadOnly), string.Join(", ", form.Hidden));
            }
        }
    }

    /// <summary>Reads the data file: simulation id, return periods, areas with their series and rain events, and configuration entities.</summary>
    internal static class DataFileLoader
    {
        private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };

        public static void Load(string path, IServiceProvider services, ConfiguratorOptions configurator)
        {
            var data = JsonNode.Parse(File.ReadAllText(path));
            var store = services.GetRequiredService<EntityStore>();
            var rainEvents = services.GetRequiredService<RainEventRepository>().RainEvents;
            services.GetRequiredService<InfluxContext>().Simulation.Id = (int)data["simulationId"];
            var classification = new RainClassification
            {
                Name = "Rain classification",
                ReturnPeriod = new ReturnPeriodClassification { Inputs = data["returnPeriods"].AsArray().Select(l => new ReturnPeriodInput { Label = (string)l }).ToList() }
            };
            store.Add(classification);

            foreach (var node in data["areas"].AsArray())
            {
                var area = new RainArea { Id = (Guid)node["id"], Name = (string)node["name"], Parent = node["parent"] is { } parent ? store.GetEntity((Guid)parent) : null };
                area.SetAttachedProperty(new RainSetting { Classification = classification });
                foreach (var (typeName, value) in node["properties"]?.AsObject() ?? [])
                {
                    area.SetAttachedProperty(value.Deserialize(configurator.AttachedProperties.Single(t => t.Name == typeName), Options));
                }
                store.Add(area);
                foreach (var series in node["series"]?.AsArray() ?? [])
                {
                    store.Add(new ScalarTimeSeries
                    {
                        Id = (Guid?)series["id"] ?? Guid.NewGuid(),
                        Name = (string)series["tag"],
                        Tag = (string)series["tag"],
                        Parent = area,
                        Samples = series["samples"].AsArray().Select(s => new DataSample<double> { Time = (DateTime)s[0], Value = (double?)s[1] ?? 0, IsMissing = s[1] == null }).ToList()
                    });
                }
                foreach (var rainEvent in node["rainEvents"]?.Deserialize<List<RainEvent>>(Options) ?? [])
                {
                    rainEvent.EntityId = area.Id;
                    rainEvents.Add(rainEvent);
                }
            }

            foreach (var (typeName, items) in data["entities"]?.AsObject() ?? [])
            {
                var type = configurator.EntityTypes.Single(t => t.Name == typeName);
                foreach (var item in items.AsArray())
                {
                    var entity = (EntityBase)Activator.CreateInstance(type);
                    foreach (var (name, value) in item.AsObject())
                    {
                        var property = type.GetProperty(name) ?? throw new InvalidOperationException($"{typeName} has no property {name}");
                        property.SetValue(entity, property.PropertyType == typeof(Quantity) ? StandardQuantity.Find((string)value)
                            : typeof(EntityBase).IsAssignableFrom(property.PropertyType) ? store.GetEntity((Guid)value)
                            : value.Deserialize(property.PropertyType, Options));
                    }
                    store.Add(entity);
                }
            }

            foreach (var type in configurator.SingletonEntities.Where(t => !store.Entities.Any(t.IsInstanceOfType)))
            {
                store.Add((EntityBase)Activator.CreateInstance(type));
            }
        }
    }
}

namespace Lordetro.Em2s.Application.Configuration.Abstractions
{
    internal class EntitySavingContext : IEntitySavingContext
    {
    }

    internal class AutoConfigurationVersionContext(EntityStore store) : IAutoConfigurationVersionContext
    {
        public ReadOnlyEntitySet Entities => store.ReadOnlyEntitySet;

        public StandardQuantity GetQuantity(string quantityName) => StandardQuantity.Find(quantityName);

        public void AddEntity(EntityBase entity) => store.Add(entity);
    }

    /// <summary>Collects the errors and warnings of the validators and of each entity.</summary>
    internal class ValidationContext(ReadOnlyEntitySet entityStore) : IConfigurationVersionValidationContext, IObjectValidationContext, IConfigurationVersionObjectValidationContext
    {
        private string prefix = string.Empty;

        public ReadOnlyEntitySet EntityStore { get; } = entityStore;

        public List<string> Errors { get; } = [];

        public List<string> Warnings { get; } = [];

        public void AddError(string message) => Errors.Add(prefix + message);

        public void AddWarning(string message) => Warnings.Add(prefix + message);

        public void Validate(EntityBase entity)
        {
            prefix = $"{entity.GetType().Name} '{entity.Name}': ";
            entity.Validate(this);
            prefix = string.Empty;
        }
    }
}
