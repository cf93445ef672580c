using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using Melmedex.Artemis.Proxy.Dalbero.Export.Utility;
using System;
using System.Collections.Generic;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    /// <summary>
    /// Converts an Artemis FiniteConductivity to an HFSS LayeredImpedance feature
    /// </summary>
    public class LayeredImpedanceToHfss : IDesktopDataModelElement
    {
        /// <summary>
        /// Artemis body view to export
        /// </summary>
        private readonly IShellBodyView _sheetBodyView;
        /// <summary>
        /// Used only as a material reference; the layer names the material through the same id
        /// manager that maps this Guid.
        /// </summary>
        private readonly Guid _materialId;
        private readonly HfssDtoIdManager _idManager;

        /// <summary>
        /// The block name is this prefix plus the mapped HFSS id, so a body mapped to 7 gives
        /// "Layered7", one distinct block per mapped id.
        /// </summary>
        private string _boundaryName = "Layered";
        private string _boundaryType = "Layered Impedance";

        /// <summary>
        /// Ctor for LayeredImpedanceToHfss
        /// </summary>
        /// <param name="shellBodyView">Reference view of body</param>
        /// <param name="idManager">Id Manager to generate and store Ids</param>
        public LayeredImpedanceToHfss(IShellBodyView shellBodyView, Guid materialId, HfssDtoIdManager idManager)
        {
            _sheetBodyView = shellBodyView;
            _materialId = materialId;
            _idManager = idManager;
        }

        /// <inheritdoc />
        public bool GetDesktopDataModelBlock(DesktopBlock block)
        {
            // Fixed Assignment Name and Boundary Type

            var hfssId = _idManager.GetHfssId((int)_sheetBodyView.Reference.Id);

            // Create Block
            DesktopBlock hfssLayer = new DesktopBlock(_boundaryName + hfssId.ToString());
            
            // Add Layer Details
            hfssLayer.Add("ID", hfssId);
            hfssLayer.Add("BoundType", _boundaryType);

            // Not sure what this does but it's included in HFSS output, so included here for consistency
            hfssLayer.Add("IsTwoSided", true);
            
            // Objects lists the body's own reference id, while ID and the block name carry the id
            // mapped by the manager.
            var hfssObject = new List<object> { _sheetBodyView.Reference.Id };
            hfssLayer.AddObjectList("Objects", hfssObject);

            DesktopBlock layerProperty = new DesktopBlock("Layers");
            DesktopBlock layer = new DesktopBlock("Layer1");
            layer.Add("Thickness", "1um"); // dummy Thickness, until parameter-dependent assignments are resolved
            // The material is named by its mapped id, so a Guid mapped to 3 gives "Material3".
            layer.Add("Material",  "Material"+_idManager.GetHfssId(_materialId).ToString());

            // Add Layer Data
            layerProperty.Add(layer);
            // Add Layer to block
            hfssLayer.Add(layerProperty);

            // Add block to desktop
            block.Add(hfssLayer);
            return true;
        }
    }
}
