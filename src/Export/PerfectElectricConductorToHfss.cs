/*
 * Turns one shell body into a single perfect-conductor boundary block and appends it to the
 * caller's block. The body's reference id is cast to int and mapped through the shared id manager
 * to form both the block-name suffix and the ID, while the Objects list carries the unmapped
 * reference id.
 */
using System.Collections.Generic;

using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using Melmedex.Artemis.Proxy.Dalbero.Export.Utility;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    public class PerfectElectricConductorToHfss : IDesktopDataModelElement
    {
        private readonly IShellBodyView _sheetBodyView;
        private readonly HfssDtoIdManager _idManager;
        private string _boundaryName = "PerfE";
        private string _boundaryType = "Perfect E";

        public PerfectElectricConductorToHfss(IShellBodyView shellBodyView, HfssDtoIdManager idManager)
        {
            _sheetBodyView = shellBodyView;
            _idManager = idManager;
        }

        public bool GetDesktopDataModelBlock(DesktopBlock block)
        {
            var id = _idManager.GetHfssId((int)_sheetBodyView.Reference.Id);

            // The block name is the prefix plus the mapped id, so an id of 5 gives "PerfE5".
            var boundaryBlock = new DesktopBlock(_boundaryName + id);
            boundaryBlock.Add("ID", id);
            boundaryBlock.Add("BoundType", _boundaryType);
            boundaryBlock.Add("IsComponent", false);

            var objects = new List<object>() { _sheetBodyView.Reference.Id };
            boundaryBlock.AddObjectList("Objects", objects);

            block.Add(boundaryBlock);

            return true;
        }
    }
}
