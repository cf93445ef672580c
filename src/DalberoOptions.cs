namespace Melmedex.Artemis.Proxy.Dalbero
{
    public class DalberoOptions
    {
        /// <summary>
        /// Configuration section name read by both AddDalberoConfig and
        /// DalberoProxyProvider.Register; renaming it changes which section both read.
        /// </summary>
        public const string ID = "Emag";

        /// <summary>
        /// Run each simulation process in a new Dalbero instance to fix Dalbero's files not being released issue and multiple license requests until the Dalbero presolve issue is resolved.
        /// </summary>
        public bool InstancePerSolve { get; set; }

        /// <summary>
        /// Flag for displaying the Dalbero user interface on createRemoteSession.
        /// </summary>
        public bool ShowUi { get; set; }

        /// <summary>
        /// Used to midify the minimum number of grid coordinates to be added per mesh point per axis.
        /// </summary>
        public int MinimumGridCoordinates { get; set; }
    }
}
