/*
 * Registers form metadata for the hydraulic event entities. For each root type, it starts from all
 * fields except those using the localizable attribute, then hides or shows single properties. Some
 * properties are shown through ShowReadOnly rather than Show. Mnemonic is hidden on every type
 * configured here. On the predefined area and rain definitions, aggregation, quantity and tag
 * fields are read-only, matching the values the auto-configurators fix. On configurable
 * definitions, those fields and the source and reference time series go through Show instead.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using FendaVia.Em2s;
using Lordetro.Em2s.Configuration.Services;
using FendaVia.Influx.Entities;
using FendaVia.Influx.HydraulicEvent.Entities;
using ConfigurableDefinition = FendaVia.Influx.HydraulicEvent.Entities.ConfigurableDefinition;

namespace FendaVia.Influx.HydraulicEvent
{
    /// <summary>
    /// Configures the configuration forms of the <see cref="HydraulicEvent"/> configuration extension.
    /// The aggregates of this extension must be defined here as not all the elements are visible.
    /// The builder works for both aggregate root and entities
    /// The type used in the ForType method must be the root.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class HydraulicEventConfigurationFormBuilder : IFormMetadataBuilder
    {
        /// <inheritdoc />
        public void Configure(IFormMetadataService service)
        {
            // Both task forms expose the scheduler; the detection task also shows its prolongation
            // limit.
            service
                .ForType<DetectionTask>(AllFieldsBehavior.AllExceptFieldsUsingLocalizableAttribute)
                .Hide<String>(t => t.Mnemonic)
                .Show<FendaVia.Influx.InfluxSchedulerConfiguration>(t => t.InfluxScheduler)
                .Show<TimeSpan>(t => t.ProlongationLimit);

            // The archive task shows its Url instead of a prolongation limit.
            service
                .ForType<ArchiveHydraulicEventTask>(AllFieldsBehavior.AllExceptFieldsUsingLocalizableAttribute)
                .Hide<String>(t => t.Mnemonic)
                .Show<FendaVia.Influx.InfluxSchedulerConfiguration>(t => t.InfluxScheduler)
                .Show<String>(t => t.Url);

            // Configurable events

            service
                .ForType<ConfigurableDefinition>(AllFieldsBehavior.AllExceptFieldsUsingLocalizableAttribute)
                .Hide<EntityBase>(e => e.Parent)
                .Hide<String>(e => e.Mnemonic)
                .Show<Boolean>(e => e.Enabled)
                .Show<FendaVia.Em2s.TimeSeries.ScalarTimeSeries>(e => e.SourceTimeSeries)
                .Show<AggregationFunction>(e => e.AggregationMethod)
                .Show<Quantity>(e => e.Quantity)
                .Show<Collection<ConfigurationCondition>>(e => e.Conditions)
                .Show<TimeSpan>(e => e.DetectionDuration)
                .Show<TimeSpan>(e => e.ClosingDuration)
                .Show<FendaVia.Em2s.TimeSeries.ScalarTimeSeries>(e => e.ReferenceTimeSeries);

            // Area predefined event definitions

            service
                .ForType<AreaAttachedSeriesPredefinedDefinition>(AllFieldsBehavior.AllExceptFieldsUsingLocalizableAttribute)
                .Hide<EntityBase>(e => e.Parent)
                .Hide<String>(e => e.Mnemonic)
                .Show<Boolean>(e => e.Enabled)
                .ShowReadOnly<AggregationFunction>(e => e.AggregationMethod)
                .ShowReadOnly<Quantity>(e => e.Quantity)
                .Show<Collection<ConfigurationCondition>>(e => e.Conditions)
                .Show<TimeSpan>(e => e.DetectionDuration)
                .Show<TimeSpan>(e => e.ClosingDuration)
                .ShowReadOnly<String>(e => e.TriggerAttachedTimeSeriesTag)
                .ShowReadOnly<String>(e => e.ReferenceAttachedTimeSeriesTag);

            // Only Enabled and ReturnPeriods go through Show. Quantity, which the rain
            // auto-configurator sets to Precipitation, is read-only, and Parent is hidden as on
            // the other definition types.
            service
                .ForType<HydraulicEventRainDefinition>(AllFieldsBehavior.AllExceptFieldsUsingLocalizableAttribute)
                .Hide<EntityBase>(e => e.Parent)
                .Hide<String>(e => e.Mnemonic)
                .Show<Boolean>(e => e.Enabled)
                .ShowReadOnly<Quantity>(e => e.Quantity)
                .Show<Collection<String>>(e => e.ReturnPeriods);
        }
    }
}
