/*
 * Converts between Revit's internal feet and millimetres, and between element ids and their
 * numeric values. It also builds JSON text by appending to a single buffer. JsonWriter tracks
 * whether the next item is the first in its container, and Key puts a comma before every item that
 * is not. Append writes each value according to its runtime type, recursing into sequences, and
 * Quote escapes strings. Callers chain Begin, Write and End calls, then read the result through
 * ToString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;

namespace Bridge
{
    /// <summary>
    /// Helpers shared by the add-in: feet to millimetres and element ids.
    /// </summary>
    internal static class Units
    {
        /// <summary>Revit works in feet; the world is in millimetres.</summary>
        public const double MmPerFoot = 304.8;

        /// <summary>
        /// For example, 10 feet gives 3048 millimetres.
        /// </summary>
        public static double ToMillimetres(double p) { return p * MmPerFoot; }

        public static double ToFeet(double p) { return p / MmPerFoot; }

        /// <summary>
        /// Takes millimetres and returns a Revit point in feet, so (304.8, 0, 609.6) becomes (1, 0,
        /// 2).
        /// </summary>
        public static XYZ ToPoint(double p, double s, double x)
        {
            return new XYZ(p / MmPerFoot, s / MmPerFoot, x / MmPerFoot);
        }

        public static long ElementIdValue(ElementId p)
        {
            return p.Value;
        }

        public static ElementId ToElementId(long p)
        {
            return new ElementId(p);
        }

        public static BuiltInCategory CategoryOf(Category p)
        {
            // A built-in category's id value is the number of its BuiltInCategory, so the cast
            // maps it directly; a null category gives INVALID.
            return p == null ? BuiltInCategory.INVALID : (BuiltInCategory)ElementIdValue(p.Id);
        }
    }

    /// <summary>
    /// Builds the JSON the pipe protocol speaks: objects, arrays, strings,
    /// numbers and booleans. Lengths go out in millimetres, rounded to 0.1.
    /// </summary>
    internal sealed class JsonWriter
    {
        private readonly StringBuilder buffer = new StringBuilder();
        /// <summary>
        /// True just after an opening brace or bracket, so the first member written gets no comma
        /// before it.
        /// </summary>
        private bool atStart = true;

        /// <summary>
        /// A null key writes the object bare, as an array element or the top-level value; a key
        /// makes it a named member.
        /// </summary>
        public JsonWriter BeginObject(string p = null) { this.Key(p); this.buffer.Append('{'); this.atStart = true; return this; }

        /// <summary>
        /// Clearing atStart here makes the next sibling after this object get a comma.
        /// </summary>
        public JsonWriter EndObject() { this.buffer.Append('}'); this.atStart = false; return this; }

        public JsonWriter BeginArray(string p = null) { this.Key(p); this.buffer.Append('['); this.atStart = true; return this; }

        public JsonWriter EndArray() { this.buffer.Append(']'); this.atStart = false; return this; }

        public JsonWriter WriteValue(string p, object s)
        {
            this.Key(p);
            this.Append(s);
            this.atStart = false;
            return this;
        }

        /// <summary>
        /// The value is taken in feet and written in millimetres rounded to one decimal, so 1.5
        /// feet gives 457.2.
        /// </summary>
        public JsonWriter WriteNumber(string p, double s)
        {
            return this.WriteValue(p, (object)Math.Round(Units.ToMillimetres(s), 1));
        }

        /// <summary>
        /// A null point becomes JSON null; otherwise it becomes a three-number array in
        /// millimetres, each number rounded to 0.1.
        /// </summary>
        public JsonWriter WritePoint(string p, XYZ s)
        {
            return s == null
                ? this.WriteValue(p, (object)null)
                : this.WriteValue(p, new double[]
                {
                    Math.Round(Units.ToMillimetres(s.X), 1),
                    Math.Round(Units.ToMillimetres(s.Y), 1),
                    Math.Round(Units.ToMillimetres(s.Z), 1)
                });
        }

        private void Key(string p)
        {
            // Every item except the first in its container is preceded by a comma.
            if (!this.atStart)
            {
                this.buffer.Append(',');
            }
            this.atStart = false;
            if (p != null)
            {
                this.Quote(p);
                this.buffer.Append(':');
            }
        }

        private void Append(object p)
        {
            if (p == null)
            {
                this.buffer.Append("null");
                return;
            }
            RawJson x = p as RawJson;
            if (x != null)
            {
                this.buffer.Append(string.IsNullOrWhiteSpace(x.Json) ? "null" : x.Json);
                return;
            }
            // Strings must be caught here, before the IEnumerable case, or they would come out as
            // arrays of characters.
            string s = p as string;
            if (s != null)
            {
                this.Quote(s);
                return;
            }
            if (p is bool)
            {
                this.buffer.Append((bool)p ? "true" : "false");
                return;
            }
            if (p is double)
            {
                double value = (double)p;
                // JSON has no NaN or infinity, so those become null. Other doubles get at most
                // three decimals with a dot whatever the culture, so 1.23456 gives 1.235.
                this.buffer.Append(double.IsNaN(value) || double.IsInfinity(value)
                    ? "null"
                    : value.ToString("0.###", CultureInfo.InvariantCulture));
                return;
            }
            if (p is float)
            {
                // Floats are widened and take the double path, so they follow the same rounding
                // and null rules.
                this.Append((object)(double)(float)p);
                return;
            }
            if (p is int || p is long)
            {
                this.buffer.Append(System.Convert.ToString(p, CultureInfo.InvariantCulture));
                return;
            }
            // Any other sequence, such as the double array from WritePoint or a list, becomes a
            // JSON array with each element written by these same rules.
            IEnumerable enumerable = p as IEnumerable;
            if (enumerable != null)
            {
                this.buffer.Append('[');
                bool first = true;
                foreach (object value in enumerable)
                {
                    if (!first)
                    {
                        this.buffer.Append(',');
                    }
                    first = false;
                    this.Append(value);
                }
                this.buffer.Append(']');
                return;
            }
            // Anything else, including numeric types such as decimal or short, is written as a
            // quoted string of its invariant text.
            this.Quote(System.Convert.ToString(p, CultureInfo.InvariantCulture));
        }

        private void Quote(string p)
        {
            this.buffer.Append('"');
            foreach (char value in p)
            {
                switch (value)
                {
                    case '"':
                        this.buffer.Append("\\\"");
                        continue;
                    case '\\':
                        this.buffer.Append("\\\\");
                        continue;
                    case '\n':
                        this.buffer.Append("\\n");
                        continue;
                    case '\r':
                        this.buffer.Append("\\r");
                        continue;
                    case '\t':
                        this.buffer.Append("\\t");
                        continue;
                }
                // A name with a control character in it must not break the whole
                // response, which is what an unescaped control character would do.
                if (value < ' ')
                {
                    this.buffer.Append("\\u").Append(((int)value).ToString("x4"));
                    continue;
                }
                this.buffer.Append(value);
            }
            this.buffer.Append('"');
        }

        /// <summary>
        /// The buffer is not cleared, so the writer can keep appending after this is read.
        /// </summary>
        public override string ToString()
        {
            return this.buffer.ToString();
        }
    }

    /// <summary>
    /// A value the writer takes as is, already valid JSON; a blank one is written as null.
    /// </summary>
    internal sealed class RawJson
    {
        public readonly string Json;

        public RawJson(string p)
        {
            this.Json = p;
        }
    }
}
