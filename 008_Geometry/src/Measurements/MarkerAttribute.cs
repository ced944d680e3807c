/*
 * Declares three attributes with no behaviour; only ModuleLevelAttribute stores a value, a level,
 * and may appear at most once on a module.
 */
using System;

namespace Measurements
{
    [Marker]
    internal sealed class MarkerAttribute : Attribute
    {
    }

    [Marker]
    internal sealed class DefaultMarkerAttribute : Attribute
    {
    }

    [Marker]
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class ModuleLevelAttribute : Attribute
    {
        public readonly int Level;

        public ModuleLevelAttribute(int level)
        {
            this.Level = level;
        }
    }
}
