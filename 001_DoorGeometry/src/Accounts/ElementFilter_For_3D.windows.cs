/*
 * Plain data holder for one element row: label, Revit element id, flags, index, note and checkbox.
 */
using Autodesk.Revit.DB;

namespace Accounts
{
    internal sealed class ElementEntry
    {
        public string label;
        public ElementId Element;
        public bool hasRule;
        public int index;
        public string note = "";
        public bool isNew;
        public System.Windows.Controls.CheckBox tick;
    }
}
