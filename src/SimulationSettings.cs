/*
 * Holds a base URL and an API key as two settable strings.
 */
namespace FendaVia.Influx.HydraulicEvent;

public  class SimulationSettings
{
    public string BaseUrl { get; set; }

    public string ApiKey { get; set; }
}
