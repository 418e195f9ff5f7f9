// Stand-in of the drainage platform that loads the module (not the real platform): hydraulic and rain
// events with their in-memory repositories, the entity store, the hierarchy and the simulation context.
using FendaVia.Em2s;
using FendaVia.Influx.Execution;
using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx.SpecializedRepositories
{
    public class HydraulicEvent
    {
        public Guid Id { get; set; }

        public Guid? ParentId { get; set; }

        public Guid? DefinitionId { get; set; }

        public Guid AreaId { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int? SimulationId { get; set; }

        public IList<HydraulicEventValue> ReferenceValues { get; set; } = [];

        internal bool Overlaps(DateTime? start, DateTime? end) => Overlaps(StartDate, EndDate, start, end);

        /// <summary>Whether [startDate, endDate] (no end: still on) overlaps [start, end] (no bound: unbounded).</summary>
        internal static bool Overlaps(DateTime startDate, DateTime? endDate, DateTime? start, DateTime? end)
            => (end == null || startDate <= end) && (start == null || endDate == null || endDate >= start);
    }

    public class HydraulicEventValue(Guid definitionId, double referenceValue, string valueIdentifier)
    {
        public Guid DefinitionId { get; } = definitionId;

        public double ReferenceValue { get; } = referenceValue;

        public string ValueIdentifier { get; } = valueIdentifier;
    }

    public class HydraulicEventQuery
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public Guid AreaId { get; set; }
    }

    public interface IHydraulicEventRepository
    {
        IReadOnlyList<HydraulicEvent> Get(HydraulicEventQuery query);
    }

    public class RainEvent
    {
        public Guid EntityId { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public double? Accumulation { get; set; }

        public TimeSpan? DryPeriod { get; set; }

        public Entities.ReturnPeriodInput ReturnPeriod { get; set; }
    }

    public class RainEventQuery(Guid entityId, DateTime startTime, DateTime endTime)
    {
        public Guid EntityId { get; } = entityId;

        public DateTime StartTime { get; } = startTime;

        public DateTime EndTime { get; } = endTime;
    }

    public interface IRainEventRepository
    {
        IEnumerable<RainEvent> GetRainEvents(RainEventQuery query);
    }

    /// <summary>The rain events of the data file.</summary>
    public class RainEventRepository : IRainEventRepository
    {
        public List<RainEvent> RainEvents { get; } = [];

        public IEnumerable<RainEvent> GetRainEvents(RainEventQuery query)
            => RainEvents.Where(r => r.EntityId == query.EntityId && HydraulicEvent.Overlaps(r.StartTime, r.EndTime, query.StartTime, query.EndTime)).ToList();
    }
}

namespace FendaVia.Influx.Entities.Reservoirs
{
    using HydraulicEvent = SpecializedRepositories.HydraulicEvent;

    /// <summary>Keeps the hydraulic events in memory.</summary>
    public class HydraulicEventStore(IInfluxContext influxContext) : IHydraulicEventRepository, IHydraulicEventManager
    {
        private readonly Dictionary<Guid, HydraulicEvent> events = [];

        public IReadOnlyList<HydraulicEvent> Get(HydraulicEventQuery query)
            => Select(e => e.AreaId == query.AreaId && e.Overlaps(query.StartDate, query.EndDate));

        /// <summary>Deleting a parent event deletes its children too.</summary>
        public void SynchronizeHydraulicEvents(IList<Guid> eventIdsToDelete, IList<HydraulicEvent> eventsToAdd)
        {
            lock (events)
            {
                foreach (var deleted in events.Values.Where(e => eventIdsToDelete.Contains(e.Id) || e.ParentId is { } parent && eventIdsToDelete.Contains(parent)).ToList())
                {
                    events.Remove(deleted.Id);
                }
                foreach (var hydraulicEvent in eventsToAdd)
                {
                    events.Add(hydraulicEvent.Id, hydraulicEvent);
                }
            }
        }

        public HydraulicEvent[] GetCombinedHydraulicEvents(DateTime startDate, DateTime endDate)
            => Select(e => e.ParentId == null && e.Overlaps(startDate, endDate)).ToArray();

        public HydraulicEvent GetHydraulicEvent(Guid id)
        {
            lock (events)
            {
                return events.TryGetValue(id, out var hydraulicEvent) ? hydraulicEvent : throw new KeyNotFoundException($"Hydraulic event '{id}' not found");
            }
        }

        public void SaveHydraulicEvent(HydraulicEvent hydraulicEvent)
        {
            lock (events)
            {
                events[hydraulicEvent.Id] = hydraulicEvent;
            }
        }

        public IReadOnlyList<HydraulicEvent> GetHydraulicEventsToArchive(DateTime? startDate, DateTime? endDate)
            => Select(e => e.ParentId == null && e.EndDate != null && e.SimulationId == influxContext.Simulation.Id && e.Overlaps(startDate, endDate));

        private List<HydraulicEvent> Select(Func<HydraulicEvent, bool> predicate)
        {
            lock (events)
            {
                return events.Values.Where(predicate).OrderBy(e => e.StartDate).ToList();
            }
        }
    }
}

namespace FendaVia.Influx.Execution
{
    public interface IHydraulicEventManager
    {
        void SynchronizeHydraulicEvents(IList<Guid> eventIdsToDelete, IList<HydraulicEvent> eventsToAdd);

        HydraulicEvent[] GetCombinedHydraulicEvents(DateTime startDate, DateTime endDate);

        HydraulicEvent GetHydraulicEvent(Guid id);

        void SaveHydraulicEvent(HydraulicEvent hydraulicEvent);

        IReadOnlyList<HydraulicEvent> GetHydraulicEventsToArchive(DateTime? startDate, DateTime? endDate);
    }

    public interface IExecutionEntityStore
    {
        IEnumerable<EntityBase> Entities { get; }

        IEnumerable<T> GetEntities<T>();

        EntityBase GetEntity(Guid id);

        T GetSingleton<T>();
    }

    public class EntityStore(IServiceProvider serviceProvider) : IExecutionEntityStore
    {
        private readonly List<EntityBase> entities = [];

        public IEnumerable<EntityBase> Entities => entities;

        public ReadOnlyEntitySet ReadOnlyEntitySet => new(entities);

        public void Add(EntityBase entity)
        {
            entity.ServiceProvider = serviceProvider;
            entities.Add(entity);
        }

        public IEnumerable<T> GetEntities<T>() => entities.OfType<T>();

        public EntityBase GetEntity(Guid id) => entities.SingleOrDefault(e => e.Id == id);

        public T GetSingleton<T>() => GetEntities<T>().Single();
    }

    public class InfluxSimulation
    {
        public int Id { get; set; }
    }

    public interface IInfluxContext
    {
        InfluxSimulation Simulation { get; }
    }

    public class InfluxContext : IInfluxContext
    {
        public InfluxSimulation Simulation { get; } = new();
    }
}

namespace FendaVia.Influx.Hierarchies
{
    public static class StandardHierarchies
    {
        public const string Default = "Default";
    }

    public interface IHierarchyService
    {
        /// <summary>The entity itself and its ancestors of type <typeparamref name="T"/>, root first.</summary>
        IEnumerable<T> GetAncestors<T>(string hierarchy, Guid entityId);

        IEnumerable<EntityBase> GetDescendantsUsingDefaultHierarchyAndRightsFilter(Guid entityId);
    }

    /// <summary>The hierarchy follows <see cref="EntityBase.Parent"/>; there is no rights model, so all entities are visible.</summary>
    public class HierarchyService(IExecutionEntityStore entityStore) : IHierarchyService
    {
        public IEnumerable<T> GetAncestors<T>(string hierarchy, Guid entityId) => Chain(entityStore.GetEntity(entityId)).OfType<T>();

        public IEnumerable<EntityBase> GetDescendantsUsingDefaultHierarchyAndRightsFilter(Guid entityId)
            => entityStore.Entities.Where(e => e.Id != entityId && Chain(e).Any(a => a.Id == entityId));

        /// <summary>The entity and its ancestors, root first.</summary>
        private static List<EntityBase> Chain(EntityBase entity)
        {
            var chain = new List<EntityBase>();
            for (; entity != null; entity = entity.Parent)
            {
                chain.Insert(0, entity);
            }
            return chain;
        }
    }
}
