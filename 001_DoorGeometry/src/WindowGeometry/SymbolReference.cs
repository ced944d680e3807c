/*
 * Pairs an element id with a name, returns each through a method, and gives the name from
 * ToString.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace WindowGeometry
{
    public sealed class SymbolReference
    {
        private readonly ElementId id;
        private readonly string name;
        public SymbolReference(ElementId id, string name) { this.id = id; this.name = name; }
        public ElementId Id() => id;
        public string Name() => name;
        public override string ToString() => this.Name();
    }
}
