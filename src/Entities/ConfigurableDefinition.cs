/*
 * Defines a hydraulic event whose trigger (source) and reference series are configured directly on
 * the definition. Each series is held in a private reference wrapper that is serialized and
 * persisted, and a required public property reads and writes through that wrapper. The series'
 * area is found by looking up the hierarchy ancestors of the source series' parent. Simulation
 * initialization stores whether such an area exists, and area queries return the configured pair
 * only for that area.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using Lordetro.Em2s.Application.Entities;
using FendaVia.Influx.Entities.HydraulicEvent;
using FendaVia.Influx.Hierarchies;

namespace FendaVia.Influx.HydraulicEvent.Entities
{
    [DataContract(Namespace = "http://schemas.fendavia.com/configuration/1.0.0", Name = "ConfigurableDefinition")]
    [LocalizableDisplayName(typeof(HydraulicEventResources), nameof(HydraulicEventResources.ConfigurableDefinition))]
    [ExcludeFromCodeCoverage]
    public class ConfigurableDefinition : HydraulicEventDefinition
    {
        /// <summary>
        /// The wrapper is serialized under the public property's name, so stored data uses the name
        /// "SourceTimeSeries".
        /// </summary>
        [DataMember(Name = nameof(SourceTimeSeries))]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydraulicEventResources), nameof(HydraulicEventResources.TriggerTimeSeries))]
        private ScalarTimeSeriesReference SourceTimeSeriesReference { get; set; } = new ScalarTimeSeriesReference();
        
        [Required]
        public ScalarTimeSeries SourceTimeSeries
        {
            get => SourceTimeSeriesReference.Instance;
            set => SourceTimeSeriesReference.Instance = value;
        }

        [DataMember(Name = nameof(ReferenceTimeSeries))]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydraulicEventResources), nameof(HydraulicEventResources.ReferenceTimeSeries))]
        private ScalarTimeSeriesReference ReferenceTimeSeriesReference { get; set; } = new ScalarTimeSeriesReference();
        
        [Required]
        public ScalarTimeSeries ReferenceTimeSeries
        {
            get => ReferenceTimeSeriesReference.Instance;
            set => ReferenceTimeSeriesReference.Instance = value;
        }

        /// <summary>
        /// Set only in OnInitializeSimulation, so it stays false until a simulation has been
        /// initialized.
        /// </summary>
        private bool isAttachedToArea;

        public override string SingleValueIdentifier => Id.ToString();

        public override bool IsAttachedToArea => isAttachedToArea;

        /// <summary>
        /// areaId is ignored, so every area gets the same configured reference series.
        /// </summary>
        public override ScalarTimeSeries GetReferenceTimeSeries(Guid areaId)
        {
            return ReferenceTimeSeries;
        }

        public override HydraulicEventTriggerAndReferenceTimeSeries GetAreaSourceAndReferenceTimeSeries(IHierarchyService hierarchyService, Guid areaId)
        {
            ValidationHelper.IsNotNull(hierarchyService);
            // A source series with no parent or no area ancestor yields null here. A source under
            // area A queried with area B also yields null.
            if (GetSourceTimeSeriesParentArea(hierarchyService)?.Id != areaId) return null;
            return new HydraulicEventTriggerAndReferenceTimeSeries {TriggerTimeSeries = SourceTimeSeries, ReferenceTimeSeries = ReferenceTimeSeries, AreaId = areaId};
        }

        [ExcludeFromCodeCoverage]
        protected override void OnInitializeSimulation(SimulationInitializationContext context)
        {
            var hierarchyService = ServiceProvider.GetService<IHierarchyService>();
            isAttachedToArea = GetSourceTimeSeriesParentArea(hierarchyService) != null;
        }

        [ExcludeFromCodeCoverage]
        protected override void OnValidate(IObjectValidationContext context)
        {
            base.OnValidate(context);
            // Checks the reference wrappers rather than the resolved series instances.
            context.CheckEntityReferenceIsNotNull(this, SourceTimeSeriesReference, ReferenceTimeSeriesReference);
        }
        
        protected override void OnSave(IEntitySavingContext context)
        {
            base.OnSave(context);
            // Runs after the base save, so the single value name ends up equal to the definition
            // name.
            SingleValueName = Name;
        }

        private IArea GetSourceTimeSeriesParentArea(IHierarchyService hierarchyService)
        {
            // Takes the last IArea ancestor of the parent's id in the default hierarchy.
            // SourceTimeSeries must not be null, or reading Parent throws.
            return SourceTimeSeries.Parent != null
                ? hierarchyService.GetAncestors<IArea>(StandardHierarchies.Default, SourceTimeSeries.Parent.Id).LastOrDefault()
                : null;
        }
    }
}
