// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): typed values and the
// extended data of objects, written from the plug-ins' calls. Not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RtException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DxfCode { ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001, ExtendedDataReal = 1040, ExtendedDataInteger32 = 1071 }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IEnumerable, IDisposable
    {
        readonly List<TypedValue> _items = new();
        public ResultBuffer(params TypedValue[] values) { _items.AddRange(values); }
        public void Add(TypedValue value) => _items.Add(value);
        public TypedValue[] AsArray() => _items.ToArray();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }

        /// <summary>Extended data split at each application name (1001): the name, and the items
        /// with the name first. Strict refuses data that does not start with a name.</summary>
        internal static IEnumerable<(string App, TypedValue[] Items)> Groups(List<TypedValue>? xd, bool strict = false)
        {
            for (int i = 0, j; xd != null && i < xd.Count; i = j)
            {
                j = i + 1;
                if (xd[i].TypeCode != 1001) { if (strict) throw new RtException(ErrorStatus.InvalidInput, "extended data must start with an application name (1001)"); continue; }
                while (j < xd.Count && xd[j].TypeCode != 1001) j++;
                yield return ((string)xd[i].Value, xd.GetRange(i, j - i).ToArray());
            }
        }

        /// <summary>The drawing file's form, "1001:APP;1000:text;1040:2.5;1010:x,y,z": a value's
        /// ';' and '\' are escaped with '\'.</summary>
        internal static string Format(List<TypedValue> xd) => string.Join(";", xd.Select(v => v.TypeCode + ":" + (v.Value switch
        {
            double d => DwgText.Num(d), Point3d p => DwgText.Num(p.X) + "," + DwgText.Num(p.Y) + "," + DwgText.Num(p.Z),
            var o => Convert.ToString(o, CultureInfo.InvariantCulture)!.Replace("\\", "\\\\").Replace(";", "\\;")
        })));

        /// <summary>Reads Format's text; the code gives the value's type: 1010-1039 points,
        /// 1040-1059 reals, 1060-1070 16-bit and 1071 32-bit integers, the others strings.</summary>
        internal static List<TypedValue> Parse(string s)
        {
            var r = new List<TypedValue>();
            for (int i = 0; i < s.Length; i++)
            {
                int c = s.IndexOf(':', i), code = int.Parse(s.Substring(i, c - i));
                var sb = new StringBuilder();
                for (i = c + 1; i < s.Length && s[i] != ';'; i++) sb.Append(s[i] == '\\' && i + 1 < s.Length ? s[++i] : s[i]);
                var v = sb.ToString();
                r.Add(new TypedValue(code, code switch
                {
                    >= 1010 and < 1040 => DwgText.ParsePoint(v), >= 1040 and < 1060 => double.Parse(v, CultureInfo.InvariantCulture),
                    >= 1060 and <= 1070 => short.Parse(v), 1071 => int.Parse(v), _ => (object)v
                }));
            }
            return r;
        }
    }
}
