/*
 * Holds the settings of one thermal modifier for a material property and writes them out as a
 * one_thermal_modifier block. Callers set PropertyName and FreeFormValue and then call
 * InjectFieldsInto to add the block under a parent such as all_thermal_modifiers.
 */
namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    /// <summary>
    /// Thermal manifer data class
    /// </summary>
    public class ThermalModifierData
    {
        /// <summary>
        /// These keywords are public, static and writable, so changing one alters the output of
        /// every instance.
        /// </summary>
        public static string blockName = "one_thermal_modifier";
        public static string modifierTypeKwd = "prop_modifier";
        public static string modifierType = "thermal_modifier";

        /// <summary>
        /// The quotes and the colon are part of the key as it is written.
        /// </summary>
        public static string propertyKwd = "'Property:'";
        public static string idxKwd = "'Index:'";
        public static string useFreeFormKwd = "use_free_form";
        public static string freeFormValueKwd = "free_form_value";

        private string _propertyName;
        /// <summary>
        /// Index defaults to 0 and UseFreeForm to true unless a caller sets them.
        /// </summary>
        private int _index = 0;
        private bool _useFreeForm = true;
        private string _freeFormValue;

        /// <summary>
        /// Binding Property Name, e.g. "permeability"
        /// </summary>
        public string PropertyName
        {
            get
            {
                return _propertyName;
            }

            set
            {
                _propertyName = value;
            }
        }

        /// <summary>
        /// Binding Index
        /// </summary>
        public int Index
        {
            get
            {
                return _index;
            }

            set
            {
                _index = value;
            }
        }

        /// <summary>
        /// Free forn option
        /// </summary>
        public bool UseFreeForm
        {
            get
            {
                return _useFreeForm;
            }

            set
            {
                _useFreeForm = value;
            }
        }

        /// <summary>
        /// free form string e.g. pwl(ds1,Temp)
        /// </summary>
        public string FreeFormValue
        {
            get
            {
                return _freeFormValue;
            }

            set
            {
                _freeFormValue = value;
            }
        }

        /// <summary>
        /// Assign datafields to export
        /// </summary>
        /// <param name="allThermalModBlock">block receiving the modifier</param>
        public void InjectFieldsInto(Block allThermalModBlock)
        {
            // Each call adds a new child block, so calling twice writes the modifier twice; fields
            // always appear in this order.
            DesktopBlock modif = new DesktopBlock(blockName);
            modif.Add(propertyKwd, PropertyName);
            modif.Add(idxKwd, Index);
            modif.Add(modifierTypeKwd, modifierType);
            modif.Add(useFreeFormKwd, UseFreeForm);
            modif.Add(freeFormValueKwd, FreeFormValue);
            allThermalModBlock.Add(modif);
        }
    }
}
