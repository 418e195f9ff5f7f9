/*
 * Detects hydraulic events for each area over a time window and reports them as changes: the ids
 * of stored events to delete and the new events to add. For each enabled area, Compute loads the
 * stored events, widens the window to cover them, runs each enabled, area-attached threshold
 * definition against its trigger series, and appends rain events from the rain service. Threshold
 * detection reduces trigger samples to the points where the condition result changes, builds
 * intervals from them, drops intervals shorter than the detection duration and merges intervals
 * separated by at most the closing duration. Finally, the events of each area are chained by the
 * prolongation limit. Each kept chain becomes a parent event that carries aggregated reference
 * values and is set as the ParentId of its children.
 */
using System.Collections.ObjectModel;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Entities.HydraulicEvent;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.HydraulicEvent.Entities;
using FendaVia.Influx.SpecializedRepositories;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.HydraulicEvent
{
    public class DetectionEngine : IDetectionEngine
    {
        private readonly IExecutionEntityStore entityStore;
        private readonly IHydraulicEventRepository hydraulicEventRepository;
        private readonly IInfluxContext influxContext;
        private readonly IRainService hydraulicEventRainService;
        private readonly IHierarchyService hierarchyService;
        /// <summary>
        /// Definitions that are both enabled and attached to an area. Only these are detected in
        /// Compute and valued on parent events.
        /// </summary>
        private readonly ReadOnlyCollection<HydraulicEventDefinitionBase> definitionsToCompute;
        /// <summary>
        /// Every definition in the entity store, copied once by ToArray in the constructor, so
        /// definitions added to the store later are not seen by this instance. The rain definition
        /// is looked up here whether or not it is enabled or attached.
        /// </summary>
        private readonly HydraulicEventDefinitionBase[] allDefinitions;

        /// <summary>
        /// A detected span. EndTime stays null when the condition still held at the last sample
        /// read, which can only happen for the last interval GetEventsIntervals builds.
        /// </summary>
        private class TimeInterval
        {
            public DateTime StartTime { get; set; }
            public DateTime? EndTime { get; set; }
        }
        private static readonly System.Diagnostics.TraceSource TraceSource = Consts.CreateTraceSource();

        public DetectionEngine(
            IExecutionEntityStore entityStore,
            IHydraulicEventRepository hydraulicEventRepository,
            IInfluxContext influxContext,
            IRainService rainService,
            IHierarchyService hierarchyService)
        {
            this.entityStore = entityStore;
            this.hydraulicEventRepository = hydraulicEventRepository;
            this.influxContext = influxContext;
            this.hydraulicEventRainService = rainService;
            this.hierarchyService = hierarchyService;
            this.allDefinitions =  entityStore.GetEntities<HydraulicEventDefinitionBase>().ToArray();
            this.definitionsToCompute = this.allDefinitions.Where(d => d.Enabled && d.IsAttachedToArea).ToReadOnlyCollection();
        }
        /// <summary>
        /// Compute all the hydraulic events for a period
        /// </summary>
        public HydraulicEventComputationChanges Compute(DateTime startDate, DateTime endDate, DateTime currentTime, TimeSpan prolongationLimit)
        {
            startDate.IsUtcDateTime();
            endDate.IsUtcDateTime();
            endDate.IsGreaterThan(startDate);

            var result = new HydraulicEventComputationChanges();

            // Definitions without an area are never detected, because definitionsToCompute
            // excludes them. They are only reported in the trace.
            var definitionsNotAttachToArea = this.allDefinitions.Where(d => !d.IsAttachedToArea).ToArray();
            if (definitionsNotAttachToArea.Length > 0)
            {
                TraceSource.TraceError("The following definitions are not attached to an area: "
                               + string.Join(", ", definitionsNotAttachToArea.Select(d => $"{d.Name}({d.Id})")));
            }

            // Get events for each area
            foreach (var area in this.entityStore.GetEntities<Area>().Where(area => area.GetAttachedProperty<HydraulicEventSetting>()?.Enable ?? false).ToArray())
            {
                // Areas whose HydraulicEventSetting is missing count as disabled through the ??
                // false fallback.
                TraceSource.TraceInformation("Delete existing hydraulic events from {0} to {1} for area {2} #{3}", startDate, endDate, area.GetFullName(), area.Id);
                var existingEvents = this.GetAreaExistingEvents(startDate, endDate, area.Id);
                // Every stored event of the area in the window is marked for deletion, because the
                // same span is recomputed from scratch below.
                result.AddEventsToDelete(existingEvents.Select(e => e.Id));

                // Extend the period, if certain conditions are met
                // - If there are events already existing outside the computing period then extend the period to include those events
                var extendedStartDate = ExtendStartDateWithExistingEvents(startDate, existingEvents);

                // - If any of the existing events match the following conditions
                //  + Ending date - is null    OR
                //  + Ending date - is greater than end date
                var extendedEndDate = ExtendEndDateWithExistingEvents(endDate, currentTime, existingEvents);

                // Example of the widened window: with a window of [10:00, 12:00] and a stored
                // event of [09:30, 10:15], detection runs on [09:30, 12:00]. If any stored event
                // has no end date, detection runs up to currentTime instead.
                TraceSource.TraceInformation("Computing hydraulic events on extended period [{0}, {1}] for area {2} #{3}", extendedStartDate, extendedEndDate, area.GetFullName(), area.Id);
                // Compute events
                foreach (var eventDefinition in this.definitionsToCompute.OfType<HydraulicEventDefinition>())
                {
                    // Only threshold definitions run here. Rain definitions are handled by
                    // ProcessRainEvents, so both kinds end up in the same EventsToAdd list.
                    result.EventsToAdd.AddRange(this.ComputeEvents(eventDefinition, extendedStartDate, extendedEndDate, area.Id));
                }

                this.ProcessRainEvents(extendedStartDate, extendedEndDate, area.Id, result);
            }

            // Combine runs once over the events of all areas and groups them by AreaId. It
            // replaces EventsToAdd with parent events followed by their children.
            result.EventsToAdd  = Combine(result.EventsToAdd, prolongationLimit);

            return result;
        }

        /// <summary>
        /// Returns the earlier of startDate and the earliest stored start, so stored events that
        /// begin before the window are recomputed in full.
        /// </summary>
        private static DateTime ExtendStartDateWithExistingEvents(DateTime startDate, IReadOnlyList<Influx.SpecializedRepositories.HydraulicEvent> existingEvents)
        {
            if (existingEvents.Count == 0)
            {
                return startDate;
            }
            var newStartDate = existingEvents.Min(e => e.StartDate);
            return newStartDate < startDate ? newStartDate : startDate;
        }

        /// <summary>
        /// Returns currentTime as soon as any stored event is open, even when currentTime is before
        /// endDate. Otherwise it returns the later of endDate and the latest stored end.
        /// </summary>
        private static DateTime ExtendEndDateWithExistingEvents(
            DateTime endDate,
            DateTime currentTime,
            IReadOnlyList<Influx.SpecializedRepositories.HydraulicEvent> existingEvents)
        {
            if (existingEvents.Count == 0)
            {
                return endDate;
            }
            if (existingEvents.Any(e => e.EndDate == null))
            {
                return currentTime;
            }
            // No null EndDate reaches this point, because open events returned above, so Value is
            // safe to read.
            var newEndDate = existingEvents.Max(e => e.EndDate);
            return newEndDate > endDate ? newEndDate.Value : endDate;
        }

        /// <summary>
        /// Turns the trigger series into intervals where at least one condition holds, after
        /// filtering them by detection duration and merging them by closing duration.
        /// </summary>
        private static IList<TimeInterval> GetIntervalWhereConditionsAreVerified(
            DateTime startDate,
            DateTime endDate,
            ScalarTimeSeries triggerTimeSeries,
            TimeSpan detectionDuration,
            TimeSpan closingDuration,
            ConfigurationCondition[] conditions)
        {
            triggerTimeSeries.IsNotNull();
            conditions.IsNotNull();
            conditions.AllItemsAreNotNull();
            startDate.IsUtcDateTime();
            endDate.IsUtcDateTime();

            // With no conditions, no sample could qualify, so the series is not read at all.
            if (conditions.Length == 0)
            {
                return new List<TimeInterval>();
            }

            var dataSamples = GetDataSamples(startDate, endDate, triggerTimeSeries, detectionDuration, closingDuration);

            if (!dataSamples.Any())
            {
                return new List<TimeInterval>();
            }

            // A sample counts as verified when any condition holds, so the conditions are ORed.
            // ToDictionary requires the sample times to be unique.
            var groupedByTime = dataSamples
                .OrderBy(ds => ds.Time)
                .ToDictionary(
                    ds => ds.Time,
                    ds => conditions.Any(c => c.IsConditionVerified(ds.Value)));

            // Only the points where the verified result changes are kept. Example: samples at
            // 00:00 false, 00:10 true, 00:20 true and 00:30 false reduce to 00:00 false, 00:10
            // true and 00:30 false.
            var reducedTimesWithConditionCheck = new Dictionary<DateTime, bool>();

            reducedTimesWithConditionCheck.Add(groupedByTime.First().Key, groupedByTime.First().Value);

            foreach (DateTime item in groupedByTime.Keys.ToArray())
            {

                // Comparing with the last kept entry relies on the dictionary returning entries in
                // insertion order. The first key matches its own seeded value and is not added
                // twice.
                if (groupedByTime[item] != reducedTimesWithConditionCheck.Last().Value)
                {
                    reducedTimesWithConditionCheck.Add(item, groupedByTime[item]);
                }
            }
            return GetEventsIntervals(detectionDuration, closingDuration, reducedTimesWithConditionCheck);
        }

        /// <summary>
        /// If 2 events detected on a time interval less or equal than the  closing duration are merged into a single event
        /// </summary>
        /// <param name="closingDuration"></param>
        /// <param name="eventsIntervals"></param>
        private static IList<TimeInterval> ApplyClosingDuration(TimeSpan closingDuration, List<TimeInterval> eventsIntervals)
        {
            // Merging rewrites the EndTime of the last kept interval, so the interval objects
            // passed in are modified. Example: with a closing duration of 15 min, [10:00, 10:30]
            // and [10:40, 11:00] have a 10 min gap and become [10:00, 11:00].
            List<TimeInterval> closedEventIntervals = new List<TimeInterval>() { eventsIntervals.First() };

            if (eventsIntervals.Count == 0)
            {
                return eventsIntervals;
            }

            for (int i = 1; i < eventsIntervals.Count; i++)
            {
                TimeInterval previousInterval = closedEventIntervals.Last();
                TimeInterval currentInterval = eventsIntervals[i];

                // Only the last interval can be open, so previousInterval.EndTime is set whenever
                // a later interval exists.
                if (currentInterval.StartTime - previousInterval.EndTime <= closingDuration)
                {
                    previousInterval.EndTime = currentInterval.EndTime;
                }
                else
                {
                    closedEventIntervals.Add(currentInterval);
                }
            }

            return closedEventIntervals;
        }

        /// <summary>
        /// Walks the change points in time order, opening an interval at a true point and closing
        /// it at the next false point.
        /// </summary>
        private static IList<TimeInterval> GetEventsIntervals(
            TimeSpan detectionDuration,
            TimeSpan closingDuration,
            Dictionary<DateTime, bool> reducedTimesWithConditionCheck)
        {
            // Read once, so every open interval is measured against the same instant.
            var utcNow = DateTime.UtcNow;

            TimeInterval? currentInterval = null;
            List<TimeInterval> eventsIntervals = new List<TimeInterval>();

            for (int i = 0; i < reducedTimesWithConditionCheck.Count; i++)
            {
                // A true point while an interval is already open cannot occur after reduction,
                // because reduced entries alternate between true and false.
                if (reducedTimesWithConditionCheck.ElementAt(i).Value && currentInterval == null)
                {
                    currentInterval = new TimeInterval
                    {
                        StartTime = reducedTimesWithConditionCheck.ElementAt(i).Key
                    };
                }

                if (!reducedTimesWithConditionCheck.ElementAt(i).Value && currentInterval != null)
                {
                    currentInterval.EndTime = reducedTimesWithConditionCheck.ElementAt(i).Key;
                    eventsIntervals.Add(currentInterval);
                    currentInterval = null;
                }

                // A true run that reaches the last change point is kept open with a null EndTime.
                if (i == reducedTimesWithConditionCheck.Count - 1 && currentInterval != null)
                {
                    eventsIntervals.Add(currentInterval);
                }
            }

            // Short intervals are removed before merging, so two short spans close together are
            // dropped rather than joined.
            eventsIntervals = eventsIntervals.Where(e => IsIntervalRespectingDetectionDuration(detectionDuration, utcNow, e)).ToList();

            if (eventsIntervals.Count > 0)
            {
                return ApplyClosingDuration(closingDuration, eventsIntervals);
            }
            return eventsIntervals;
        }

        private static bool IsIntervalRespectingDetectionDuration(TimeSpan detectionDuration, DateTime currentTime, TimeInterval currentInterval)
        {
            // An open interval is measured up to the current time. Example: with a start at 10:00,
            // a current time of 10:20 and a detection duration of 30 min, the interval is dropped.
            return currentInterval.EndTime != null ? currentInterval.EndTime - currentInterval.StartTime >= detectionDuration : currentTime - currentInterval.StartTime >= detectionDuration;
        }

        private static IList<DataSample<double>> GetDataSamples(DateTime startDate, DateTime endDate, ScalarTimeSeries triggerTimeSeries, TimeSpan detectionDuration, TimeSpan closingDuration)
        {
            // Samples are read past endDate by the longer of the two durations. Example: a
            // detection duration of 30 min and a closing duration of 1 h give endDate + 1 h, so an
            // interval starting near endDate can find its closing change point.
            var endDateExtension = detectionDuration > closingDuration ? detectionDuration : closingDuration;

            return triggerTimeSeries
                .GetDataSamples(startDate, endDate.Add(endDateExtension))
                .Where(ds => ds.IsNotMissing())
                .ToList();
        }

        private static double? GetReferenceValue(
            DateTime startDate,
            DateTime? endDate,
            ScalarTimeSeries referenceTimeSeries,
            AggregationFunction aggregationMethod)
        {
            referenceTimeSeries.IsNotNull();
            startDate.IsUtcDateTime();
            if (endDate != null)
            {
                endDate.Value.IsUtcDateTime();
                endDate.Value.IsGreaterThan(startDate);
            }
            // An aggregation method is required because the value is the aggregate of the
            // reference samples over the span.
            if (aggregationMethod == AggregationFunction.None)
            {
                throw new InvalidOperationException("An aggregation method must be specified");
            }

            // An open span is aggregated up to now.
            var endDateOrUtcNow = endDate ?? DateTime.UtcNow;
            // Missing and invalid samples are excluded before aggregation. When nothing remains to
            // aggregate, callers see a null value.
            var dataSamples = referenceTimeSeries.GetDataSamples(startDate, endDateOrUtcNow).Where(ds => ds.IsNotMissing() && ds.IsValid);

            return InfluxDataSampleHelper.AggregateDataSamples(aggregationMethod, dataSamples);
        }

        /// <summary>
        /// Builds the reference values that one definition contributes to a parent event spanning
        /// globalStartDate to globalEndDate.
        /// </summary>
        private static IList<Influx.SpecializedRepositories.HydraulicEventValue> GetDefinitionValues(
                        IList<Influx.SpecializedRepositories.HydraulicEvent> combinedEvents,
                        Guid areaId,
                        DateTime globalStartDate,
                        DateTime? globalEndDate,
                        HydraulicEventDefinitionBase definition)
        {
            var values = new List<Influx.SpecializedRepositories.HydraulicEventValue>();
            var definitionEvents = combinedEvents.Where(e => e.DefinitionId == definition.Id).ToList();
            if (definition is HydraulicEventRainDefinition rainDefinition)
            {
                // Rain values are combined from the rain events of this definition in the group.
                values.AddRange(rainDefinition.CombineRainEventsValues(definitionEvents));
                return values;
            }
            if (definition is HydraulicEventDefinition basicDefinition)
            {
                var referenceTimeSeries = basicDefinition.GetReferenceTimeSeries(areaId);
                if (referenceTimeSeries == null)
                {
                    TraceSource.TraceWarning("Reference time series not found for hydraulic event {0}", basicDefinition.Id);
                    return values;
                }

                // A threshold definition is aggregated over the whole parent span, whether or not
                // it produced any event in the group.
                var value = GetReferenceValue(globalStartDate, globalEndDate, referenceTimeSeries, basicDefinition.AggregationMethod);
                if (value == null)
                {
                    return values;
                }

                values.Add(basicDefinition.BuildValueWithIdentifier(value.Value));
            }
            return values;
        }

        private IReadOnlyList<Influx.SpecializedRepositories.HydraulicEvent> GetAreaExistingEvents(
            DateTime startDate,
            DateTime endDate,
            Guid areaId)
        {
            // Stored events of the area for the window are fetched. They are both deleted and used
            // to widen the window.
            return this.hydraulicEventRepository.Get(
                new HydraulicEventQuery
                {
                    StartDate = startDate,
                    EndDate = endDate,
                    AreaId = areaId
                });
        }

        private void ProcessRainEvents(
            DateTime startDate,
            DateTime endDate,
            Guid areaId,
            HydraulicEventComputationChanges changes)
        {
            // SingleOrDefault throws if more than one rain definition exists. Having none is also
            // treated as an error, so every processed area requires exactly one.
            var rainDefinition = this.allDefinitions.OfType<HydraulicEventRainDefinition>().SingleOrDefault();
            if (rainDefinition == null)
            {
                throw new InvalidOperationException("Rain event definition not found");
            }

            // A disabled rain definition adds no rain events.
            if (!rainDefinition.Enabled)
            {
                return;
            }

            // Rain events come straight from the rain service, with no threshold detection.
            changes.EventsToAdd.AddRange(
                this.hydraulicEventRainService.GetRainEvents(startDate, endDate, areaId));

        }

        /// <summary>
        /// Detects the events of one threshold definition in one area. An area without source and
        /// reference series yields no events.
        /// </summary>
        private IList<Influx.SpecializedRepositories.HydraulicEvent> ComputeEvents(HydraulicEventDefinition eventDefinition, DateTime start, DateTime end, Guid areaId)
        {
            var sourceAndReferenceTimeSeries = eventDefinition.GetAreaSourceAndReferenceTimeSeries(this.hierarchyService, areaId);

            if (sourceAndReferenceTimeSeries == null)
            {
                return new List<Influx.SpecializedRepositories.HydraulicEvent>();
            }

            // Detection reads the trigger series, while each event's value is aggregated from the
            // reference series.
            var intervals = GetIntervalWhereConditionsAreVerified(start, end, sourceAndReferenceTimeSeries.TriggerTimeSeries, eventDefinition.DetectionDuration, eventDefinition.ClosingDuration, eventDefinition.Conditions.ToArray());

            // Intervals whose reference value cannot be computed produce null and are removed
            // here.
            return intervals.Select(interval => GetHydraulicEvent(interval.StartTime, interval.EndTime, sourceAndReferenceTimeSeries.ReferenceTimeSeries, eventDefinition, areaId))
                .Where(hydraulicEvent => hydraulicEvent != null)
                .ToList();
        }

        private Influx.SpecializedRepositories.HydraulicEvent GetHydraulicEvent(DateTime startDate, DateTime? endDate, ScalarTimeSeries referenceTimeSeries, HydraulicEventDefinition definition, Guid areaId)
        {
            var value = GetReferenceValue(startDate, endDate, referenceTimeSeries, definition.AggregationMethod);
            if (value == null)
            {
                TraceSource.TraceError("Reference value not found for hydraulic event {0} between {1} and {2}", definition.Id, startDate, endDate);
                // The null return is filtered out by ComputeEvents, so the interval is dropped
                // after the error is traced.
                return null!;
            }

            // A child event: it has a DefinitionId and one reference value. ParentId is set later
            // in CreateGlobalEventAndUpdateChildren.
            var hydraulicEvent = new Influx.SpecializedRepositories.HydraulicEvent
            {
                Id = Guid.NewGuid(),
                StartDate = startDate,
                EndDate = endDate,
                DefinitionId = definition.Id,
                ReferenceValues = new List<Influx.SpecializedRepositories.HydraulicEventValue> {
                    definition.BuildValueWithIdentifier(value.Value)
                },
                SimulationId = influxContext.Simulation.Id,
                AreaId = areaId
            };

            return hydraulicEvent;
        }

        /// <summary>
        /// Chains each area's events by start date. A new chain starts when the gap between an
        /// event's end and the next event's start exceeds prolongationLimit.
        /// </summary>
        private IList<Influx.SpecializedRepositories.HydraulicEvent> Combine(IList<Influx.SpecializedRepositories.HydraulicEvent> events, TimeSpan prolongationLimit)
        {
            var returnedEvents = new List<Influx.SpecializedRepositories.HydraulicEvent>();

            // Events are grouped per area and sorted by StartDate, so only neighbours in start
            // order are compared.
            foreach (var group in events
                .GroupBy(e => e.AreaId)
                .ToDictionary(e => e.Key, e => e.OrderBy(a => a.StartDate).ToList()))
            {

                var currentGroup = new List<Influx.SpecializedRepositories.HydraulicEvent>();

                for (int i = 0; i < group.Value.Count; i++)
                {
                    var currentEvent = group.Value[i];

                    // An empty chain is seeded with the current event. This happens at the start
                    // of each area and after a chain is flushed.
                    if (currentGroup.Count == 0)
                    {
                        currentGroup.Add(currentEvent);
                    }

                    var nextEvent = i + 1 < group.Value.Count ? group.Value[i + 1] : null;

                    // The last event flushes the chain that contains it, then the area is
                    // finished.
                    if (nextEvent == null)
                    {
                        returnedEvents.AddRange(this.CreateGlobalEventAndUpdateChildren(
                            currentGroup, group.Key, this.definitionsToCompute));
                        break;
                    }

                    // An open current event gives a null gap. The <= comparison is then false, so
                    // a chain always ends after an open event.
                    var timeBetweenTwoEvents = nextEvent.StartDate - currentEvent.EndDate;

                    // Example: with a limit of 30 min, [10:00, 11:00] and [11:20, 12:00] chain
                    // together, while a later [14:00, 15:00] starts a new chain.
                    if (timeBetweenTwoEvents <= prolongationLimit)
                    {
                        currentGroup.Add(nextEvent);
                    }
                    else
                    {
                        returnedEvents.AddRange(this.CreateGlobalEventAndUpdateChildren(
                            currentGroup, group.Key, this.definitionsToCompute));
                        // After clearing, the next iteration seeds the chain with nextEvent.
                        currentGroup.Clear();
                    }
                }


            }

            return returnedEvents;
        }

        /// <summary>
        /// Builds a parent event spanning the chain and returns it first, followed by the chain's
        /// events pointing to it. A chain with nothing to combine yields an empty list, so its
        /// events are not returned.
        /// </summary>
        private IList<Influx.SpecializedRepositories.HydraulicEvent> CreateGlobalEventAndUpdateChildren(
            IList<Influx.SpecializedRepositories.HydraulicEvent> combinedEvents,
            Guid areaId,
            IList<HydraulicEventDefinitionBase> definitions)
        {
            // The rain definition is looked up in allDefinitions, while values below are built
            // only for the definitions passed in.
            if (this.AreThereNoEventsToCombine(combinedEvents, this.allDefinitions))
            {
                return new List<Influx.SpecializedRepositories.HydraulicEvent>();
            }

            var globalStartDate = combinedEvents.Min(e => e.StartDate);
            // Max over nullable dates ignores nulls, so the parent end is the latest known end. It
            // is null only when every chained event is open.
            var globalEndDate = combinedEvents.Max(e => e.EndDate);
            var globalEventValues = new List<Influx.SpecializedRepositories.HydraulicEventValue>();

            // Values are aggregated only for a closed parent, so an open parent carries an empty
            // value list.
            if (globalEndDate != null)
            {
                foreach (var definition in definitions)
                {
                    globalEventValues.AddRange(GetDefinitionValues(combinedEvents, areaId, globalStartDate, globalEndDate, definition));
                }
            }
            // The parent has no DefinitionId. It is identified by its id, which the children carry
            // as ParentId.
            var hydraulicEvent = new Influx.SpecializedRepositories.HydraulicEvent
            {
                Id = Guid.NewGuid(),
                StartDate = globalStartDate,
                EndDate = globalEndDate,
                SimulationId = this.influxContext.Simulation.Id,
                ReferenceValues = globalEventValues,
                AreaId = areaId
            };

            foreach (var combinedEvent in combinedEvents)
            {
                combinedEvent.ParentId = hydraulicEvent.Id;
            }

            var globalAndChildrenEvents = new List<Influx.SpecializedRepositories.HydraulicEvent>
            {
                hydraulicEvent
            };
            globalAndChildrenEvents.AddRange(combinedEvents);

            return globalAndChildrenEvents;
        }

        /// <summary>
        /// True when the chain has no rain event passing at least one return-period filter and no
        /// non-rain event. A chain made only of filtered-out rain events is therefore dropped.
        /// </summary>
        private bool AreThereNoEventsToCombine(IList<Influx.SpecializedRepositories.HydraulicEvent> combinedEvents, IList<HydraulicEventDefinitionBase> definitions)
        {
            // SingleOrDefault throws when there is more than one rain definition, and no rain
            // definition raises the error below.
            var rainDefinition = definitions.OfType<HydraulicEventRainDefinition>().SingleOrDefault();
            if (rainDefinition == null)
            {
                throw new InvalidOperationException("Rain event definition not found");
            }

            // The classification is fetched once and passed to the filter for each rain event.
            var classification = this.hydraulicEventRainService.GetRainClassification();

            bool isThereRainEvents = combinedEvents.Any(e => e.DefinitionId == rainDefinition.Id && rainDefinition.DoesRainEventMatchAtLeastOnReturnPeriodFilter(e, classification));
            List<Influx.SpecializedRepositories.HydraulicEvent> otherEvents = combinedEvents.Where(e => e.DefinitionId != rainDefinition.Id).ToList();

            return !isThereRainEvents && otherEvents.Count == 0;
        }
    }
}
