using System;
using System.Diagnostics.CodeAnalysis;

namespace FendaVia.Influx.HydraulicEvent
{
    /// <summary>
    /// Represents the archive task response.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ArchiveHydraulicEventResponse
    {
        /// <summary>
        /// Id.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Success.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error message.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <inheritdoc/>
        public ArchiveHydraulicEventResponse()
        {
        }
    }
}
