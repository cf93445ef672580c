/*
 * Collects the export's project datasets under DatasetDefinitions, one child block per table. Each
 * AddProjectDataset call writes a block named $ds plus a running index, with an ID field and a
 * Coordinates list of X/Y pairs. It returns that name so callers can refer to the dataset in
 * expressions such as pwl($ds0,Freq).
 */
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Tables;
using System.Linq;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    public class ProjectDatasetsBlock : DesktopBlock
    {
        /// <summary>
        /// Starts at 0 and rises by one per added dataset, so names are unique within one instance:
        /// $ds0, $ds1, and so on.
        /// </summary>
        private int _index;

        private string _temperatureQuantityName = "Temperature";

        /// <summary>
        /// Ctor
        /// </summary>
        public ProjectDatasetsBlock() : base("DatasetDefinitions")
        {
        }

        public string AddProjectDataset(DictionaryTable expressionTable, string xQtyName, string yQtyName)
        {
            // A null table returns null and does not consume an index.
            if (expressionTable == null)
            {
                return null;
            }

            var returnVal = $"$ds{_index}";
            var dataset = new DesktopBlock($"$ds{_index}");
            dataset.Add("ID", _index);

            var coordinateListBlock = new DesktopBlock("Coordinates");
            for (var x = 0; x < expressionTable.Entries.Count; x++)
            {
                var oneCoordinateBlock = new DesktopBlock("Coordinate");

                // An axis named Temperature has 273.15 subtracted from its values, e.g. a key of
                // 373.15 is written as 100; any other name writes the values unchanged.
                if (xQtyName == _temperatureQuantityName)
                {
                    oneCoordinateBlock.Add("X", expressionTable.Entries.ElementAt(x).Key - 273.15);
                }
                else
                {
                    oneCoordinateBlock.Add("X", expressionTable.Entries.ElementAt(x).Key);
                }

                if (yQtyName == _temperatureQuantityName)
                {
                    oneCoordinateBlock.Add("Y", expressionTable.Entries.ElementAt(x).Value - 273.15);
                }
                else
                {
                    oneCoordinateBlock.Add("Y", expressionTable.Entries.ElementAt(x).Value);
                }
                coordinateListBlock.Add(oneCoordinateBlock);
            }

            dataset.Add(coordinateListBlock);

            Add(dataset);

            // Incremented only after the block is added, so the returned name matches the block
            // just written.
            _index++;
            return returnVal;
        }
    }
}
