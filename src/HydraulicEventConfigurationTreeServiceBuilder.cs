/*
 * Adds a hydraulic event section to the configuration tree. The section is one container node in
 * the advanced section, hung under the system node. Its five entity container children cover the
 * detection task, the archive task, predefined definitions, configurable definitions and rain
 * definitions. Each child is attached by the parent's Id, so the parent must be built and added
 * first. Every child except the configurable definitions turns off entity creation and deletion.
 */
using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Entities.HydraulicEvent;
using FendaVia.Influx.HydraulicEvent.Entities;
using ConfigurableDefinition = FendaVia.Influx.HydraulicEvent.Entities.ConfigurableDefinition;

namespace FendaVia.Influx.HydraulicEvent
{
    /// <summary>
    /// Configures the configuration tree of the <see cref="HydraulicEvent"/> configuration extension.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class HydraulicEventConfigurationTreeServiceBuilder : IConfigurationTreeServiceBuilder
    {
        /// <inheritdoc />
        public void Configure(IConfigurationTreeService service)
        {
            // Checks service before GetSystemNode is called on it.
            FendaVia.Em2s.ValidationHelper.IsNotNull(service);

            var systemNode = service.GetSystemNode();

            // A plain grouping container, not typed on an entity, that exists only to hold the
            // nodes below.
            var parentNode = NodeContainerNode
                .Create()
                .WithShowInAdvancedSection()
                .WithDisplayName(LocalizableString.FromResource(() => HydraulicEventResources.TreeViewLabelHydraulicEventConfiguration))
                .WithName(HydraulicEventResources.TreeViewLabelHydraulicEventConfiguration)
                .Build();

            // Must come before the child additions below, all of which refer to parentNode.Id.
            service.AddNode(parentNode, parentId: systemNode.Id);

            // Creation and deletion are off, so this node offers no add or remove for the
            // detection task.
            var detectionTaskNode = EntityContainerNode
                .Create<DetectionTask>()
                .WithDisplayName(LocalizableString.FromResource(() => HydraulicEventResources.TreeViewLabelDetectionTask))
                .WithName(HydraulicEventResources.TreeViewLabelDetectionTask)
                .AllowEntityCreation(false)
                .AllowEntityDeletion(false)
                .Build();

            service.AddNode(detectionTaskNode, parentId: parentNode.Id);

            // The archive task
            var archiveTaskNode = EntityContainerNode
                .Create<ArchiveHydraulicEventTask>()
                .WithDisplayName(LocalizableString.FromResource(() => HydraulicEventResources.TreeViewLabelArchiveTask))
                .WithName(HydraulicEventResources.TreeViewLabelArchiveTask)
                .AllowEntityCreation(false)
                .AllowEntityDeletion(false)
                .Build();

            // The archive task node sits beside the detection task under the same parent, with the
            // same restrictions.
            service.AddNode(archiveTaskNode, parentId: parentNode.Id);

            // Predefined definitions cannot be added or removed from this node either.
            var predefinedEventDefinitionContainerNode = EntityContainerNode
                .Create<PredefinedHydraulicEventDefinition>()
                .WithDisplayName(LocalizableString.FromResource(() => HydraulicEventResources.TreeViewLabelPredefinedEvents))
                .WithName(HydraulicEventResources.TreeViewLabelPredefinedEvents)
                .AllowEntityCreation(false)
                .AllowEntityDeletion(false)
                .Build();

            service.AddNode(predefinedEventDefinitionContainerNode, parentId: parentNode.Id);

            // Unlike its siblings, this node calls neither AllowEntityCreation nor
            // AllowEntityDeletion, so it keeps the builder's defaults for both.
            var configurableEventDefinitionContainerNode = EntityContainerNode
                .Create<ConfigurableDefinition>()
                .WithDisplayName(LocalizableString.FromResource(() => HydraulicEventResources.TreeViewLabelConfigurableEvents))
                .WithName(HydraulicEventResources.TreeViewLabelConfigurableEvents)
                .Build();

            service.AddNode(configurableEventDefinitionContainerNode, parentId: parentNode.Id);

            // Rain definitions are also locked against creation and deletion; the rain
            // auto-configurator creates the definition when none exists.
            var rainNode = EntityContainerNode
                .Create<HydraulicEventRainDefinition>()
                .WithDisplayName(LocalizableString.FromResource(() => HydraulicEventResources.TreeViewLabelRainEvents))
                .WithName(HydraulicEventResources.TreeViewLabelRainEvents)
                .AllowEntityCreation(false)
                .AllowEntityDeletion(false)
                .Build();

            service.AddNode(rainNode, parentId: parentNode.Id);
        }
    }
}
