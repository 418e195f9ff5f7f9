/*
 * Seeds a configuration version with three area event definitions: discharged waste-water volume,
 * sewer storage percentage and storage tank storage percentage. Each is created only when the
 * context's lookup for it returns null. CreateEventDefinition fixes the defaults they share, and
 * each then gets a fixed mnemonic from Consts before it is added to the context. When the version
 * already holds all three, nothing is added and the existing definitions keep their settings.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.HydraulicEvent.Configuration;
using FendaVia.Influx.HydraulicEvent.Entities;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using FendaVia.Influx.AutoConfigurators;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.HydraulicEvent
{
    /// <summary>
    /// Configures the predefined event definition for the area events.
    /// </summary>
    public class AreaPredefinedEventDefinitionAutoConfigurator : IConfigurationVersionAutoConfigurator
    {
        /// <summary>
        /// Used in a strictly-greater condition, so any discharged volume above zero meets it.
        /// </summary>
        private const double DischargedVolumeConditionThreshold = 0;
        /// <summary>
        /// Shared by both storage percentage definitions; a value must be greater than 0.8 to meet
        /// the condition.
        /// </summary>
        private const double StoragePercentageConditionThreshold = 0.8;

        /// <inheritdoc />
        public void Configure(IAutoConfigurationVersionContext context)
        {
            var wasteWaterDischargedVolumeDefinition = context.Entities.GetWasteWaterDischargedVolumeDefinition();

            // Null means the version has no such definition yet; a definition that is found is
            // left exactly as it is.
            if (wasteWaterDischargedVolumeDefinition == null)
            {
                // Order 0 places this definition first. Curve aggregation and the Flow quantity
                // are used only here, and one tag serves as both the trigger and the reference
                // series.
                wasteWaterDischargedVolumeDefinition = CreateEventDefinition(
                    0,
                    HydraulicEventResources.WasteWaterDischargedVolumeDefinitionName,
                    HydraulicEventResources.WasteWaterDischargedVolumeHeader,
                    Consts.WasteWaterDischargedVolumeTimeSeriesTag,
                    Consts.WasteWaterDischargedVolumeTimeSeriesTag,
                    AggregationFunction.Curve,
                    context.GetQuantity(StandardQuantities.Flow),
                    DischargedVolumeConditionThreshold);

                // The fixed id from Consts becomes the mnemonic. It is set after construction
                // because CreateEventDefinition takes no mnemonic argument.
                wasteWaterDischargedVolumeDefinition.Mnemonic = Consts.WasteWaterDischargedVolumeDefinitionId;
                context.AddEntity(wasteWaterDischargedVolumeDefinition);
            }

            var sewerStoragePercentageDefinition = context.Entities.GetSewerStoragePercentageDefinition();

            if (sewerStoragePercentageDefinition == null)
            {
                // Order 1, with Max aggregation over the Percentage quantity, the same as the
                // storage tank definition below.
                sewerStoragePercentageDefinition = CreateEventDefinition(
                    1,
                    HydraulicEventResources.SewerStoragePercentageDefinitionName,
                    HydraulicEventResources.SewerStoragePercentageHeader,
                    Consts.SewerStoragePercentageTimeSeriesTag,
                    Consts.SewerStoragePercentageTimeSeriesTag,
                    AggregationFunction.Max,
                    context.GetQuantity(StandardQuantities.Percentage),
                    StoragePercentageConditionThreshold);

                sewerStoragePercentageDefinition.Mnemonic = Consts.SewerStoragePercentageDefinitionId;
                context.AddEntity(sewerStoragePercentageDefinition);
            }

            var storageTankStoragePercentageDefinition = context.Entities.GetStorageTankStoragePercentageDefinition();

            if (storageTankStoragePercentageDefinition == null)
            {
                // Order 2; it differs from the sewer definition only in its resources, tag and
                // mnemonic.
                storageTankStoragePercentageDefinition = CreateEventDefinition(
                    2,
                    HydraulicEventResources.StorageTankStoragePercentageDefinitionName,
                    HydraulicEventResources.StorageTankStoragePercentageHeader,
                    Consts.StorageTankStoragePercentageTimeSeriesTag,
                    Consts.StorageTankStoragePercentageTimeSeriesTag,
                    AggregationFunction.Max,
                    context.GetQuantity(StandardQuantities.Percentage),
                    StoragePercentageConditionThreshold);

                storageTankStoragePercentageDefinition.Mnemonic = Consts.StorageTankStoragePercentageDefinitionId;
                context.AddEntity(storageTankStoragePercentageDefinition);
            }
        }

        /// <summary>
        /// Builds an enabled definition with one-hour detection and closing durations and a single
        /// greater-than condition on conditionThreshold. valueHeader becomes SingleValueName, and
        /// the reference tag also serves as SingleValueIdentifier.
        /// </summary>
        private static AreaAttachedSeriesPredefinedDefinition CreateEventDefinition(
            int order,
            string name,
            string valueHeader,
            string triggerTimeSeriesTag,
            string referenceTimeSeriesTag,
            AggregationFunction aggregationMethod,
            StandardQuantity quantity,
            double conditionThreshold)
        {
            return new AreaAttachedSeriesPredefinedDefinition
            {
                Order = order,
                Name = name,
                SingleValueName = valueHeader,
                SingleValueIdentifier = referenceTimeSeriesTag,
                TriggerAttachedTimeSeriesTag = triggerTimeSeriesTag,
                ReferenceAttachedTimeSeriesTag = referenceTimeSeriesTag,
                Enabled = true,
                DetectionDuration = TimeSpan.FromHours(1),
                ClosingDuration = TimeSpan.FromHours(1),
                AggregationMethod = aggregationMethod,
                Quantity = quantity,
                Conditions = new Collection<ConfigurationCondition>
                {
                    new ConfigurationConditionGreater
                    {
                        // Every definition built here holds exactly this one condition, so any
                        // other conditions must be added afterwards.
                        Threshold = conditionThreshold
                    }
                }
            };
        }
    }
}
