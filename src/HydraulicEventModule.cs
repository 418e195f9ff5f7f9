/*
 * Plugs the hydraulic event feature into the host at several stages. Configuration setup registers
 * two configuration validators. Execution setup registers three entity-store services and the
 * module's client name. Initialization adds the archive simulation client and the configurator
 * registrations. At start it requires exactly one rain definition, then registers the detection
 * and archive tasks, each using its own scheduler configuration. The task singletons it reads at
 * start are those registered as singleton entities during initialization.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.Execution;
using FendaVia.Influx.HydraulicEvent.Api;
using FendaVia.Influx.HydraulicEvent.Configuration;
using FendaVia.Influx.HydraulicEvent.Entities;
using FendaVia.Influx.Module;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Configurator;

namespace FendaVia.Influx.HydraulicEvent;

/// <summary>
///   Represents the hydraulic event module.
/// </summary>
[ModuleDependency(typeof(InfluxCoreModule))]
[ExcludeFromCodeCoverage]
public class HydraulicEventModule : InfluxModule
{

    /// <inheritdoc />
    public override void Setup(ConfigurationApplicationModuleSetup setup)
    {
        // The base setup runs before this module adds its own validators.
        base.Setup(setup);
        setup.RegisterConfigurationVersionValidator<AreaPredefinedEventDefinitionValidator>();
        setup.RegisterConfigurationVersionValidator<HydraulicEventRainDefinitionValidator>();
    }

    /// <inheritdoc />
    public override void Setup(ExecutionApplicationModuleSetup setup)
    {
        base.Setup(setup);
        // These three services are registered as entity-store services, so they are resolved per
        // entity store rather than as process-wide singletons.
        setup.RegisterEntityStoreService<IDetectionEngine, DetectionEngine>();
        setup.RegisterEntityStoreService<IRainService, RainService>();
        setup.RegisterEntityStoreService<IHydraulicEventService, HydraulicEventService>();
        // The module is announced to the client by its class name.
        ModuleRegistrationMediator.RegisterClientModuleName(nameof(HydraulicEventModule));
    }

    /// <inheritdoc />
    public override void Starting(IExecutionApplicationModuleStartingContext context)
    {
        base.Starting(context);
        // SingleOrDefault throws if several rain definitions exist, and startup fails with the
        // error below if none does.
        var hydraulicEventRainDefinition = context.EntityStore.GetEntities<HydraulicEventRainDefinition>().SingleOrDefault();
        if (hydraulicEventRainDefinition == null)
        {
            throw new InvalidOperationException("Hydraulic event rain definition is not configured");
        }

        // Each task is registered under a localized resource name.
        var taskRegistrationService = context.GetService<ITaskRegistrationService>();
        // The scheduler configuration comes from the singleton's InfluxScheduler, which defaults
        // to enabled and hourly unless the persisted configuration holds other values.
        var detectionTask = context.EntityStore.GetSingleton<DetectionTask>();
        taskRegistrationService.RegisterTask(HydraulicEventResources.DetectionTask, detectionTask, new TaskConfiguration(detectionTask.InfluxScheduler)
        {
            DisplayTraceOfStartAndEnd = true
        });
        // The archive task follows the same pattern as detection, with its own scheduler settings
        // and start/end tracing turned on.
        var archiveHydraulicEventTask = context.EntityStore.GetSingleton<ArchiveHydraulicEventTask>();
        taskRegistrationService.RegisterTask(HydraulicEventResources.ArchiveHydraulicEventTaskName, archiveHydraulicEventTask, new TaskConfiguration(archiveHydraulicEventTask.InfluxScheduler)
        {
            DisplayTraceOfStartAndEnd = true
        });
    }

    /// <inheritdoc />
    protected override void OnInitialize(RuntimeInitializationContext context)
    {
        base.OnInitialize(context);
        // A single ArchiveSimulationClient instance is shared by everything that resolves
        // IArchiveSimulationClient.
        context.Services.AddSingleton<IArchiveSimulationClient, ArchiveSimulationClient>();
        context.Features.Configurator(options =>
        {
            options.RegisterObjectEntitiesFromAssembly(GetType().Assembly);
            // These singleton registrations are what let Starting later call GetSingleton for both
            // tasks.
            options.RegisterSingletonEntity<DetectionTask>();
            options.RegisterSingletonEntity<ArchiveHydraulicEventTask>();
            // Every area can carry a HydraulicEventSetting as an attached property.
            options.RegisterAttachedProperty<IArea, HydraulicEventSetting>();

            // The tree builder, form builder and two auto-configurators below hook the module into
            // the configurator user interface.
            options.RegisterConfiguratorTreeBuilder<HydraulicEventConfigurationTreeServiceBuilder>();
            options.RegisterConfiguratorFormMetadataBuilder<HydraulicEventConfigurationFormBuilder>();
            options.RegisterAutoConfigurator<AreaPredefinedEventDefinitionAutoConfigurator>();
            options.RegisterAutoConfigurator<HydraulicEventRainDefinitionAutoConfigurator>();
        });
    }

    /// <inheritdoc/>
    protected override void OnConfigureMvc(IMvcBuilder builder)
    {
        // The controllers in the assembly that holds HydraulicEventController become reachable
        // through MVC.
        builder.AddApplicationPart(typeof(HydraulicEventController).Assembly);
    }
}
