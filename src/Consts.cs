using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s;

namespace FendaVia.Influx.HydraulicEvent
{
    /// <summary>
    /// Constant values.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static class Consts
    {
        /// <summary>
        /// These tags link the default definitions to their attached time series, so renaming one
        /// detaches the existing series.
        /// </summary>
        public const string WasteWaterDischargedVolumeTimeSeriesTag = "VolumeOfSewerNetworkSpilledFlow"; // The constant should also be used to specify the tag of the time serie
        public const string StorageTankStoragePercentageTimeSeriesTag = "MaximumStorageTankFillingPercentage"; // The constant should also be used to specify the tag of the time serie
        public const string SewerStoragePercentageTimeSeriesTag = "MaximumBranchFillingPercentage"; // The constant should also be used to specify the tag of the time serie

        // Default id of the default definitions
        // these ids are reference to specific ids and will be used to create default events to old version (AutoConfigurator)
        public const string WasteWaterDischargedVolumeDefinitionId = "98B389E5-0E59-4E3F-BDEE-43D5ED4DDEE5";
        /// <summary>
        /// Changing a definition id makes existing configurations miss their default, and the auto
        /// configurator would then add a second copy.
        /// </summary>
        public const string StorageTankStoragePercentageDefinitionId = "9C4F1CDF-C5BA-4AD2-9F06-37295B4D871C";
        public const string SewerStoragePercentageDefinitionId = "62988D28-4F2B-4FD2-9E38-034A242CDE74";

        // After installing the custom product, customize the namespace
        public const string DataContractNamespace = "http://schemas.hydraulics.example/influx/hydraulicevents/1.0.0";

        /// <summary>
        /// Creates the trace source for the current namespace.
        /// </summary>
        /// <returns>The trace source.</returns>
        public static TraceSource CreateTraceSource()
        {
            // The trace source is named after this namespace, so all classes of the extension log
            // under one source.
            return typeof(Consts).Namespace.Create();
        }
    }
}
