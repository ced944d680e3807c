/*
 * Groups a pipe trace with the lists of movements, observations and text annotations. The list
 * fields are readonly but their contents can be changed.
 */
using System.Collections.Generic;
using Geometry;

namespace BoxFitting
{
    public sealed class Session
    {
        public PipeTrace Source;
        public readonly List<Movement> Movements = new List<Movement>();
        public readonly List<Observation> Observations = new List<Observation>();
        public readonly List<string> Annotations = new List<string>();
    }
}
