/*
 * Builds the MaterialData block of the HFSS export, with one DesktopBlock per material assignment
 * found among the simulation's physics conditions, named "Material" plus the HFSS id of the
 * material. Property values come from the property set that matches the assignment's state. Scalar
 * values are written directly, while frequency or temperature tables become datasets in the given
 * ProjectDatasetsBlock and are referenced by the names it returns. Temperature tables also produce
 * ThermalModifierData entries, written under
 * ModifierData/ThermalModifierData/all_thermal_modifiers. The block fills itself during
 * construction, so the dataset block gains its entries as a side effect of creating this object.
 */
using System.Collections.Generic;
using System.Linq;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.Utility;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Tables;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials.Properties.Definition;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    /// <summary>
    /// Defines the MaterialDataBlock extenion of native DesktopDataModels.
    /// </summary>
    public class MaterialDataBlock : Block
    {
        /// <summary>
        /// Receives the datasets created for table-valued properties; the material fields refer to
        /// them only by the names it returns.
        /// </summary>
        private ProjectDatasetsBlock _datasetBlock;
        private ISimulationView _simulationView;
        /// <summary>
        /// Maps a material definition's ObjectId to the id used in the material block name.
        /// </summary>
        private HfssDtoIdManager _idManager;

        /// <summary>
        /// Ctor
        /// </summary>
        public MaterialDataBlock(ISimulationView simulationView, HfssDtoIdManager idManager, ProjectDatasetsBlock datasetBlock) : base("MaterialData")
        {
            _simulationView = simulationView;
            _datasetBlock = datasetBlock;
            _idManager = idManager;
            // Runs the whole fill inside the constructor, which is why the three fields are
            // assigned first; InjectFieldsInto reads all of them.
            InjectFieldsInto(this);
        }

        /// <inheritdoc/>
        public override void InjectFieldsInto(Block block)
        {
            // Flattens every condition of every physics region into its base definition; only the
            // material assignments among them are used below.
            var physicsConditionDtoCollection = _simulationView.PhysicsRegions
                .SelectMany(
                    r => r.Value.PhysicsConditions.Select(o => o.Value.BaseDefinition)
                    );

            // Emits one material block per assignment and does no de-duplication, so a material
            // assigned several times is written once per assignment.
            foreach (MaterialAssignment oAssg in physicsConditionDtoCollection.OfType<MaterialAssignment>().ToList())
            {
                // A null entry, or a definition that is not a MaterialDefinition, gives null and
                // the assignment is skipped.
                MaterialDefinition materialDefinition = _simulationView.AuxiliaryDefinitions[oAssg.MaterialId]?.BaseDefinition as MaterialDefinition;
                if(materialDefinition != null)
                {
                    var materialId = _idManager.GetHfssId(materialDefinition.ObjectId);
                    var materialBlock = new DesktopBlock("Material" + materialId);
                    // Collects the thermal modifiers that AddExpressionToField creates for this
                    // material's temperature-dependent tables.
                    var forcedModifierList = new List<ThermalModifierData>();
                    IEnumerable<MaterialPropertySet> matSet;
                    // Picks the property set for the assigned state; UNSPECIFIED or any other
                    // value gives an empty set, so the block gets no properties but still gets the
                    // modifier structure.
                    switch(oAssg.State)
                    {
                        case MaterialState.SOLID:
                            matSet = materialDefinition.SolidProperties;
                            break;
                        case MaterialState.LIQUID:
                            matSet = materialDefinition.LiquidProperties;
                            break;
                        case MaterialState.GAS:
                            matSet = materialDefinition.GasProperties;
                            break;
                        default:
                        case MaterialState.UNSPECIFIED:
                            matSet = Enumerable.Empty<MaterialPropertySet>();
                            break;
                    }

                    // For each property only the first matching entry in the set is used; the
                    // fields are added in the order permeability, density, permittivity,
                    // conductivity.
                    var permeability = matSet.OfType<MaterialElectricalPermeability>().FirstOrDefault()?.ElectricalPermeability;
                    if(permeability != null)
                    {
                        AddExpressionToField(materialBlock, _datasetBlock, forcedModifierList, "permeability", "Relative Permeability", permeability);
                    }

                    // Density is written only when it is a plain ValueAndUnit; a table or any
                    // other expression adds nothing.
                    var density = matSet.OfType<MaterialDensity>().FirstOrDefault()?.Density as Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values.ValueAndUnit;
                    if(density != null)
                    {
                        materialBlock.Add("mass_density", density.Value);
                    }

                    var permittivity = matSet.OfType<MaterialElectricalPermittivity>().FirstOrDefault()?.ElectricalPermittivity;
                    if(permittivity != null)
                    {
                        AddExpressionToField(materialBlock, _datasetBlock, forcedModifierList, "permittivity", "Relative Permittivity", permittivity);
                    }

                    // Conductivity takes precedence, and resistivity is looked at only when no
                    // conductivity entry exists.
                    var conductivity = matSet.OfType<MaterialElectricalConductivity>().FirstOrDefault()?.ElectricalConductivity;
                    if(conductivity != null)
                    {
                        AddExpressionToField(materialBlock, _datasetBlock, forcedModifierList, "conductivity", "Electrical Conductivity", conductivity);
                    } 
                    else // Possibly make a Electrical conductivity = 1/ Isotropic resistivity
                    {
                        var resistivity = matSet.OfType<MaterialIsotropicResistivity>().FirstOrDefault()?.IsotropicResistivity;
                        if (resistivity != null)
                        {
                            var valUnit = resistivity as Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values.ValueAndUnit;
                            if (valUnit != null)
                            {
                                // A scalar resistivity is inverted, e.g. 2.0 gives a conductivity
                                // of 0.5; a resistivity table adds nothing.
                                var convertedVal = 1 / valUnit.Value;
                                materialBlock.Add("conductivity", convertedVal);
                            }
                        }
                    }

                    // .#.#.# ModifierData
                    var oneModifierData = new DesktopBlock("ModifierData");

                    // Thermal
                    var thermalModifierBlock = new DesktopBlock("ThermalModifierData");
                    // The ModifierData/ThermalModifierData/all_thermal_modifiers nesting is built
                    // even when no modifiers were collected, leaving all_thermal_modifiers empty.
                    thermalModifierBlock.Add("modifier_data", "thermal_modifier_data");
                    
                    // create all thermal modifier data
                    var allThermalModifierBlock = new DesktopBlock("all_thermal_modifiers");

                    // Each modifier appends its own one_thermal_modifier block to the shared
                    // parent.
                    foreach (var thermalMod in forcedModifierList)
                    {
                        thermalMod.InjectFieldsInto(allThermalModifierBlock);
                    }

                    thermalModifierBlock.Add(allThermalModifierBlock);
                    oneModifierData.Add(thermalModifierBlock);

                    materialBlock.Add(oneModifierData);

                    // Appends to the block passed in, which is this instance when called from the
                    // constructor.
                    block.Add(materialBlock);
                }
            }
        }

        /// <summary>
        /// Writes one property field: a scalar goes in directly, a table becomes a dataset; any
        /// other kind of expression adds nothing.
        /// </summary>
        private static void AddExpressionToField(DesktopBlock oneBlock, ProjectDatasetsBlock datasetBlock, List<ThermalModifierData> allThermalModifiers, string propKeyword, string basePropertyQuantity, Expression expression)
        {
            if (expression == null)
            {
                return;
            }

            var val = expression as Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values.ValueAndUnit;
            if (val != null)
            {
                oneBlock.Add(propKeyword, val.Value);
                return;
            }
            else if (expression is DictionaryTable table)
            {
                // a parameter with Temperature as the base is required for temperature dependent material props
                var firstUnit = table.KeyUnit as SIUnit;
                // The key unit alone decides the treatment, and the two checks test different unit
                // types, so at most one branch runs. Example: a frequency table registered as $ds0
                // gives the field value pwl($ds0,Freq).
                if (firstUnit.Type == SIUnitType.Frequency)
                {
                    var dependentDs = datasetBlock.AddProjectDataset(table, "Frequency", "Dimensionless");
                    var propertyVal = $"pwl({dependentDs},Freq)";
                    oneBlock.Add(propKeyword, propertyVal);
                }
                if(firstUnit.Type == SIUnitType.Temperature || firstUnit.Type == SIUnitType.ElectricalResistivity || firstUnit.Type == SIUnitType.ElectricalConductivity)
                {
                    // The first entry in enumeration order is the reference value; every entry is
                    // divided by it and it becomes the field's base value.
                    var startVal = table.Entries.FirstOrDefault().Value;
                    var newtable = new DictionaryTable();
                    newtable.KeyUnit = new SIUnit() { Type = SIUnitType.ElectricalResistivity };
                    newtable.ValueUnit = new SIUnit() { Type = SIUnitType.Dimensionless };

                    foreach (var kvp in table.Entries)
                    {
                        // Example: entries {293.15: 5.8, 393.15: 4.35} become {293.15: 1.0,
                        // 393.15: 0.75}, and because the quantity name is Temperature the dataset
                        // writes X as 20 and 120.
                        newtable.Entries.Add(kvp.Key, kvp.Value / startVal);
                    }

                    var dependentDs = datasetBlock.AddProjectDataset(newtable, "Temperature", "Dimensionless");
                    var modif = new ThermalModifierData();
                    modif.PropertyName = propKeyword;
                    // The free-form value refers to the dataset by the name just returned, e.g.
                    // pwl($ds1,Temp); Index and UseFreeForm keep their defaults of 0 and true.
                    modif.FreeFormValue = $"pwl({dependentDs},Temp)";
                    allThermalModifiers.Add(modif);

                    // The field itself carries the first, unnormalized value; the modifier holds
                    // the normalized curve.
                    oneBlock.Add(propKeyword, startVal);
                }
            }
        }
    }
}
