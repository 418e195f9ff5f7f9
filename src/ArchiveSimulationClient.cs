namespace FendaVia.Influx.HydraulicEvent;

/// <summary>
/// Archive Simulation Client
/// </summary>
[ExcludeFromCodeCoverage]
public class ArchiveSimulationClient : IArchiveSimulationClient
{
    /// <summary>
    /// Instantiate the task to archive hydraulic events
    /// </summary>
    /// <param name="url">Url to archive</param>
    /// <param name="apiKey">Api key for authentication</param>
    /// <param name="hydraulicEvents">list of hydraulic event</param>
    /// <returns>collection of response for each hydraulic event</returns>
    public List<ArchiveHydraulicEventResponse> ArchiveHydraulicEvents(string url, string apiKey, List<OfflineSimulationHydraulicEvent> hydraulicEvents)
    {
        // The list is serialized with default options, so property names keep their C# casing,
        // while the answer is read with camelCase names.
        string jsonPayload = JsonSerializer.Serialize(hydraulicEvents);
        byte[] data = System.Text.Encoding.UTF8.GetBytes(jsonPayload);
        var builder = new UriBuilder(url);
        var httpWebRequest = (HttpWebRequest)WebRequest.Create(builder.Uri.AbsoluteUri);
        httpWebRequest.ContentType = "application/json; charset=utf-8";
        httpWebRequest.Method = HttpMethod.Post.ToString();
        httpWebRequest.Headers.Add("X-Api-Key", apiKey);
        // The length must be set before the request stream is opened, and it counts UTF-8 bytes,
        // not characters.
        httpWebRequest.ContentLength = data.Length;
        using (var requestStream = httpWebRequest.GetRequestStream())
        {
            requestStream.Write(data, 0, data.Length);
        }

        // An HTTP error status makes GetResponse throw, so the run fails instead of logging
        // per-event errors.
        using var response = (HttpWebResponse)httpWebRequest.GetResponse();
        using var responseStream = response.GetResponseStream();
        using var streamReader = new StreamReader(responseStream);
        var responseServer = streamReader.ReadToEnd();
        var serializeOption = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        // The whole answer body must be a JSON array; a JSON null yields null, which the caller
        // then enumerates.
        return JsonSerializer.Deserialize<List<ArchiveHydraulicEventResponse>>(responseServer, serializeOption);
    }
}
