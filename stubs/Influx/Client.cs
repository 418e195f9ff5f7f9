// Stand-in of the drainage platform that loads the module (not the real platform): the types the web
// client reads (formatted values, data table columns, queries) and the client time zone settings.
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;

namespace FendaVia.Influx.Client
{
    public record FormattedDataSample(double Value, string FormattedValue, string DisplayValue);

    public class ClientFormattedDoubleValue(double? value, string formattedValue, string displayValue)
    {
        public ClientFormattedDoubleValue(FormattedDataSample dataSample)
            : this(dataSample.Value, dataSample.FormattedValue, dataSample.DisplayValue)
        {
        }

        public double? Value { get; set; } = value;

        public string FormattedValue { get; set; } = formattedValue;

        public string DisplayValue { get; set; } = displayValue;

        public static ClientFormattedDoubleValue CreateEmpty() => new(null, null, null);
    }

    public class WebDataSamplesQuery
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public Guid? EntityId { get; set; }
    }

    public class DataTableRow
    {
        public string Id { get; set; }
    }

    public class DataTable
    {
        public List<DatatableColumn> Columns { get; } = [];
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum DatatableColumnType
    {
        LocalizedString,
        DateTime,
        Quantity,
        Scalar,
        Duration,
        HyperLink
    }

    /// <summary>The derived columns are listed so that their own fields are written in the JSON answer.</summary>
    [JsonDerivedType(typeof(DatatableDurationColumn))]
    [JsonDerivedType(typeof(DatatableHyperlinkColumn))]
    public class DatatableColumn
    {
        public DatatableColumnType Type { get; set; }

        public string Field { get; set; }

        public string HeaderName { get; set; }

        public string TooltipField { get; set; }

        public DatatableColumn WithType(DatatableColumnType type)
        {
            Type = type;
            return this;
        }

        public DatatableColumn WithField(string field)
        {
            Field = field;
            return this;
        }

        public DatatableColumn WithHeaderName(string headerName)
        {
            HeaderName = headerName;
            return this;
        }

        public DatatableColumn WithTooltipField(string tooltipField)
        {
            TooltipField = tooltipField;
            return this;
        }
    }

    public class DatatableDurationColumn : DatatableColumn
    {
        public string DurationInSecondsField { get; set; }

        public DatatableDurationColumn WithDurationInSecondsField(string field)
        {
            DurationInSecondsField = field;
            return this;
        }
    }

    public class DatatableHyperlinkColumn : DatatableColumn
    {
        public string UriField { get; set; }

        public DatatableHyperlinkColumn WithUriField(string field)
        {
            UriField = field;
            return this;
        }
    }
}

namespace Lordetro.Em2s.Application.Web.API.Settings
{
    public class ApplicationTimeZone
    {
        public string IanaTimeZone { get; set; }
    }

    public interface IApplicationSettingsService
    {
        ApplicationTimeZone GetTimeZone();
    }

    /// <summary>Reads the client time zone from the "TimeZone" setting.</summary>
    public class ApplicationSettingsService(IConfiguration configuration) : IApplicationSettingsService
    {
        public ApplicationTimeZone GetTimeZone() => new() { IanaTimeZone = configuration["TimeZone"] };
    }

    public interface IClientTimeZoneService
    {
        TimeZoneInfo GetWindowsTimeZoneInfoOrLocal(string ianaTimeZone);
    }

    public class ClientTimeZoneService : IClientTimeZoneService
    {
        public TimeZoneInfo GetWindowsTimeZoneInfoOrLocal(string ianaTimeZone)
            => TimeZoneInfo.TryFindSystemTimeZoneById(ianaTimeZone ?? string.Empty, out var timeZone) ? timeZone : TimeZoneInfo.Local;
    }
}

namespace Lordetro.Em2s.Application.Configuration
{
    public static class DictionaryExtensions
    {
        /// <summary>Adds each pair; a key that is already present throws.</summary>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> pairs)
        {
            foreach (var pair in pairs)
            {
                dictionary.Add(pair.Key, pair.Value);
            }
        }
    }
}
