namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    /// <summary>
    /// Defines the extenion of native DesktopDataModels.
    /// This is the interface of functions which
    /// can be divided to the data models.
    /// </summary>
    public interface IDesktopDataModelElement
    {
        /// <summary>
        /// Get the Block structure of a desktop data model
        /// </summary>
        /// <param name="block">the Block to fill</param>
        /// <returns>flag</returns>
        bool GetDesktopDataModelBlock(DesktopBlock block);
    }
}
