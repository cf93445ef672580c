namespace Melmedex.Artemis.Proxy.Dalbero.Grpc
{
    /// <summary>
    /// The kind of Dalbero server to start.
    /// </summary>
    public enum FdtdServerType
    {
        /// <summary>A server that holds projects and analyses.</summary>
        NonLicensed,

        /// <summary>A server that runs engine jobs on exported project files.</summary>
        ExportData,
    }

    /// <summary>
    /// How to start a Dalbero server.
    /// </summary>
    public record FdtdServerLaunchArgs(FdtdServerType ServerType, string LogDirectory, int NumberOfCores, bool ShowUi);
}
