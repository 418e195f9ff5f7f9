/*
 * Contract that reads the rain events of one area within a date range and gives the rain
 * classification.
 */
using FendaVia.Influx.Entities;
using FendaVia.Influx.Entities.HydraulicEvent;
using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx.HydraulicEvent;

public interface IRainService
{
    IEnumerable<Influx.SpecializedRepositories.HydraulicEvent> GetRainEvents(DateTime startDate, DateTime endDate, Guid areaId);

    RainClassification GetRainClassification();
}
