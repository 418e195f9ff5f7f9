/*
 * Turns a rain event into up to three numeric values: the accumulation, the dry period in seconds,
 * and the return period stored as an index into the classification's inputs. Values from several
 * raw events can then be merged into one set. Stored values are turned back into display values,
 * and the return period index is looked up again in the rain classification that the rain service
 * returns at that time. The same index-to-label lookup decides whether an event matches the
 * configured ReturnPeriods, and validation warns when a configured label is missing from an
 * enabled area's classification.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Client;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Entities.HydraulicEvent;
using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx.HydraulicEvent.Entities
{
    /// <summary>
    /// Defines a HydraulicEventRain.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/influx/hydraulicevents/1.0.0", Name = "HydraulicEventRainDefinition")]
    [LocalizableDisplayName(typeof(HydraulicEventResources), "HydraulicEventRainDefinition")]
    [ExcludeFromCodeCoverage]
    public class HydraulicEventRainDefinition : HydraulicEventDefinitionBase
    {
        /// <summary>
        /// These three keys are the ValueIdentifier of every value this class produces, combines,
        /// formats and filters on. If a key changes, values already saved under the old key stop
        /// matching the switch and the SingleOrDefault lookups below.
        /// </summary>
        internal const string ReturnPeriodReferenceValueKey = "Rain_Event_Return_Period";
        internal const string AccumulationReferenceValueKey = "Rain_Event_Accumulation";
        internal const string DryPeriodReferenceValueKey = "Rain_Event_Dry_Period";

        /// <inheritdoc />
        public override bool IsAttachedToArea => true;

        /// <summary>
        /// Get the list of return periods that are impacting the storage along with this HydraulicEvent.
        /// </summary>
        [DataMember(Name = "ReturnPeriods")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydraulicEventResources), "ReturnPeriod")]
        public Collection<string> ReturnPeriods { get; set; } = new Collection<string>();

        /// <summary>
        /// Get the list of <see cref="HydraulicEventValue"/> that compose the calculated data of this hydraulic event.
        /// </summary>
        /// <param name="rainEvent">The rain event to compute values for.</param>
        /// <param name="classification">The rain classification to use to compute hydraulic event.</param>
        public IList<HydraulicEventValue> GetValuesFromRainEvent(RainEvent rainEvent, RainClassification classification)
        {
            // Both arguments are checked up front because the helpers below read from them.
            ValidationHelper.IsNotNull(rainEvent, "rainEvent");
            ValidationHelper.IsNotNull(classification, "classification");

            // Any part the event lacks is left out, so the list can hold anywhere from zero to
            // three values. When present, they come in the order accumulation, dry period, return
            // period.
            var result = new List<HydraulicEventValue>();

            var accumulationValue = GetAccumulationValue(rainEvent);
            if (accumulationValue != null)
            {
                result.Add(accumulationValue);
            }

            var dryPeriodValue = GetDryPeriodValue(rainEvent);
            if (dryPeriodValue != null)
            {
                result.Add(dryPeriodValue);
            }

            // Only the return period needs the classification, because it is stored as a position
            // in the classification's inputs rather than as a label.
            var returnPeriod = GetReturnPeriodValue(rainEvent, classification);
            if (returnPeriod != null)
            {
                result.Add(returnPeriod);
            }

            return result;
        }

        /// <summary>
        /// Combines an aggregation of HydraulicEvent values of raw rain events into unique rain event.
        /// </summary>
        /// <param name="rainEvents">The rain event values.</param>
        public IList<HydraulicEventValue> CombineRainEventsValues(IList<SpecializedRepositories.HydraulicEvent> rainEvents)
        {
            var result = new List<HydraulicEventValue>();

            // Events are ordered by StartDate before their values are flattened, and GroupBy keeps
            // that order within each group. This is what lets First() in the dry period case pick
            // the earliest event.
            var rainEventValuesGroupedByType = rainEvents.OrderBy(r => r.StartDate)
                                                         .SelectMany(r => r.ReferenceValues)
                                                         .GroupBy(r => r.ValueIdentifier)
                                                         .ToDictionary(r => r.Key, r => r.ToList())
                                                         .Where(rainEventValues => rainEventValues.Value.Count > 0);

            foreach (var rainEventValues in rainEventValuesGroupedByType)
            {
                // Identifiers other than the three keys fall through the switch and are dropped
                // from the result.
                switch (rainEventValues.Key)
                {
                    case AccumulationReferenceValueKey:
                        // Accumulations add up, so 3.2 and 1.8 give 5.0.
                        var totalAccumulation = rainEventValues.Value.Sum(r => r.ReferenceValue);
                        result.Add(new HydraulicEventValue(Id, totalAccumulation, AccumulationReferenceValueKey));
                        break;
                    case ReturnPeriodReferenceValueKey:
                        // The highest stored index is kept, so indexes 0 and 2 give 2.
                        var longestReturnPeriodIndex = rainEventValues.Value.Max(r => r.ReferenceValue);
                        result.Add(new HydraulicEventValue(Id, longestReturnPeriodIndex, ReturnPeriodReferenceValueKey));
                        break;
                    case DryPeriodReferenceValueKey:
                        // Only the earliest event's dry period is kept. With a 10:00 event at 3600
                        // and a 12:00 event at 600, the result is 3600.
                        var firstDryPeriod = rainEventValues.Value.First().ReferenceValue;
                        result.Add(new HydraulicEventValue(Id, firstDryPeriod, DryPeriodReferenceValueKey));
                        break;
                }
            }

            return result;
        }

        /// <inheritdoc />
        public override IDictionary<string, ClientFormattedDoubleValue> GetFormattedValues(IList<HydraulicEventValue> values, bool formatForOffline = false)
        {
            ValidationHelper.IsNotNull(values, "values");
            ValidationHelper.AllItemsAreNotNull(values, "values");

            // All three keys are always added, with null for any missing value, so callers always
            // get the same key set.
            var formattedValues = new Dictionary<string, ClientFormattedDoubleValue>();

            // SingleOrDefault throws if two values share an identifier, so the list must hold at
            // most one value per key.
            var rainAccumulation = values.SingleOrDefault(v => v.ValueIdentifier == AccumulationReferenceValueKey);
            if (rainAccumulation == null)
            {
                formattedValues.Add(AccumulationReferenceValueKey, null);
            }
            else
            {
                // The number is wrapped as a raw sample stamped with the current UTC time,
                // truncated to milliseconds, so the base class formatting can handle it.
                var dataSample = rainAccumulation.ReferenceValue.
                                                  ToRawDataSample().
                                                  AtDate(DateTime.UtcNow.TruncateMillisecond());

                var formattedSample = GetFormattedDataSample(dataSample, formatForOffline);
                formattedValues.Add(AccumulationReferenceValueKey, new ClientFormattedDoubleValue(formattedSample));
            }

            var returnPeriodValue = values.SingleOrDefault(v => v.ValueIdentifier == ReturnPeriodReferenceValueKey);
            if (returnPeriodValue == null)
            {
                formattedValues.Add(ReturnPeriodReferenceValueKey, null);
            }
            else
            {
                // The classification is fetched on every call, so the label reflects the current
                // configuration and not the one in use when the value was stored.
                var rainService = ServiceProvider.GetService<IRainService>();
                var rainClassification = rainService.GetRainClassification();
                // The stored index is resolved against the current classification; an index that
                // the classification has since lost gives a null label.
                var returnPeriodLabel = rainClassification.ReturnPeriod?.Inputs?.ElementAtOrDefault((int)returnPeriodValue.ReferenceValue)?.Label;
                // The index stays as the numeric value, and the label is used for both display
                // strings.
                formattedValues.Add(ReturnPeriodReferenceValueKey,
                    new ClientFormattedDoubleValue(returnPeriodValue.ReferenceValue, returnPeriodLabel, returnPeriodLabel));
            }

            var dryPeriodValue = values.SingleOrDefault(v => v.ValueIdentifier == DryPeriodReferenceValueKey);
            if (dryPeriodValue == null)
            {
                formattedValues.Add(DryPeriodReferenceValueKey, null);
            }
            else
            {
                // This reverses the seconds conversion in GetDryPeriodValue, so 5400 becomes a
                // 1.5-hour TimeSpan before it is formatted.
                var dryPeriodDuration = TimeSpan.FromSeconds(dryPeriodValue.ReferenceValue).ToUIString();
                formattedValues.Add(DryPeriodReferenceValueKey, new ClientFormattedDoubleValue(dryPeriodValue.ReferenceValue, dryPeriodDuration, dryPeriodDuration));
            }

            return formattedValues;
        }

        /// <inheritdoc />
        public override IDictionary<string, string> GetValueDefinitions()
        {
            return new Dictionary<string, string>
            {
                { AccumulationReferenceValueKey, HydraulicEventResources.RainAccumulation },
                { DryPeriodReferenceValueKey, HydraulicEventResources.DryPeriod },
                { ReturnPeriodReferenceValueKey, HydraulicEventResources.ReturnPeriod },
            };
        }

        internal bool DoesRainEventMatchAtLeastOnReturnPeriodFilter(SpecializedRepositories.HydraulicEvent rainEvent, RainClassification classification)
        {
            ValidationHelper.IsNotNull(rainEvent, "rainEvent");
            ValidationHelper.IsNotNull(classification, "classification");

            // An event with no reference values, or with no return period value, matches no
            // filter.
            var returnPeriodValue = rainEvent.ReferenceValues?.SingleOrDefault(v => v.ValueIdentifier == ReturnPeriodReferenceValueKey)?.ReferenceValue;
            if (returnPeriodValue == null)
            {
                return false;
            }

            // An index outside the inputs gives a null label, which matches only a null entry in
            // ReturnPeriods.
            var returnPeriodLabel = classification.ReturnPeriod?.Inputs?.ElementAtOrDefault((int)returnPeriodValue.Value)?.Label;

            // An empty ReturnPeriods collection makes every event fail the filter.
            return ReturnPeriods.Any(r => r == returnPeriodLabel);
        }

        /// <inheritdoc />
        protected override void OnValidate(IConfigurationVersionObjectValidationContext context)
        {
            base.OnValidate(context);

            // Only areas whose HydraulicEventSetting is enabled and that carry a RainSetting with
            // return period inputs are gathered. Each entry is one area's list of inputs.
            var allReturnPeriods = context.EntityStore
                                        .OfType<IArea>()
                                        .Where(area => area.GetAttachedProperty<HydraulicEventSetting>()?.Enable ?? false)
                                        .SelectNonNull(a => a.GetAttachedProperty<RainSetting>())
                                        .SelectNonNull(r => r.Classification?.ReturnPeriod?.Inputs)
                                        .ToList();

            foreach (var returnPeriod in ReturnPeriods)
            {
                // A label raises a warning unless it appears in every gathered list. With two
                // areas, a label found in only one gives a warning. With no qualifying areas, All
                // is true and no warning is raised.
                if (!allReturnPeriods.All(r => r.Select(e => e.Label).Contains(returnPeriod)))
                {
                    context.AddWarning(string.Format(HydraulicEventResources.UnknownReturnPeriod, returnPeriod));
                }
            }
        }

        private HydraulicEventValue GetAccumulationValue(RainEvent rainEvent)
        {
            if (rainEvent?.Accumulation.HasValue == true)
            {
                return new HydraulicEventValue(Id, rainEvent.Accumulation.Value, AccumulationReferenceValueKey);
            }
            return null;
        }

        private HydraulicEventValue GetDryPeriodValue(RainEvent rainEvent)
        {
            if (rainEvent?.DryPeriod.HasValue == true)
            {
                // The dry period is stored as total seconds, so two hours becomes 7200.
                return new HydraulicEventValue(Id, rainEvent.DryPeriod.Value.TotalSeconds, DryPeriodReferenceValueKey);
            }
            return null;
        }

        private HydraulicEventValue GetReturnPeriodValue(RainEvent rainEvent, RainClassification classification)
        {
            // A return period label that is absent from the classification gives an index of -1,
            // and a classification with no inputs gives null; neither is stored.
            var returnPeriodIndex = classification.ReturnPeriod?.Inputs?.IndexOf(i => i.Label == rainEvent?.ReturnPeriod?.Label);
            // Only a real position (zero or more) is stored.
            if (returnPeriodIndex == null || returnPeriodIndex < 0)
            {
                return null;
            }

            // The position becomes the stored double, which GetFormattedValues and the filter cast
            // back to int.
            return new HydraulicEventValue(Id, returnPeriodIndex.Value, ReturnPeriodReferenceValueKey);
        }
    }
}
