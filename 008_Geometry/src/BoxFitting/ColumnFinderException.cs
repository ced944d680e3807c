/*
 * An Exception subclass whose only constructor passes its message to the base.
 */
using System;

namespace BoxFitting {
public class ColumnFinderException : Exception {
    public ColumnFinderException (string message) : base (message) { }
}
}
