// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime): runtime classes, command
// attributes and the API's exception, written from the plug-ins' calls. Not Autodesk code.
using System;
using System.Collections.Concurrent;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus { OK = 0, InvalidInput, KeyNotFound, DuplicateKey, NullObjectId, WasErased, CannotBeErasedByCaller, FileNotFound, NotApplicable, InvalidDwgVersion, FilerError, RegappIdNotFound, FileSharingViolation }

    public class Exception : System.Exception
    {
        public ErrorStatus ErrorStatus { get; }
        public Exception(ErrorStatus s, string? msg = null) : base(msg ?? s.ToString()) { ErrorStatus = s; }
    }

    /// <summary>Run-time class of a database object: its .NET type and DXF name.</summary>
    public class RXClass
    {
        static readonly ConcurrentDictionary<Type, RXClass> All = new();
        readonly Type _t;
        RXClass(Type t) { _t = t; }
        internal static RXClass Of(Type t) => All.GetOrAdd(t, x => new RXClass(x));
        public string DxfName => DwgText.DxfName(_t);
        public bool IsDerivedFrom(RXClass other) => other._t.IsAssignableFrom(_t);
    }

    public abstract class RXObject
    {
        public static RXClass GetClass(Type t) => RXClass.Of(t);
    }

    [Flags] public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
        public CommandMethodAttribute(string name) : this(name, CommandFlags.Modal) { }
        public CommandMethodAttribute(string name, CommandFlags flags) { GlobalName = name; Flags = flags; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public Type Type { get; }
        public CommandClassAttribute(Type t) { Type = t; }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByBlock = 0xC1, ByLayer = 0xC0, ByColor = 0xC2, ByAci = 0xC3, None = 0xC8 }

    /// <summary>An ACI index (1..255, 0 ByBlock, 256 ByLayer) or a true colour.</summary>
    public sealed class Color
    {
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        readonly int _rgb;
        Color(ColorMethod m, short i, int rgb) { ColorMethod = m; ColorIndex = i; _rgb = rgb; }

        public static Color FromColorIndex(ColorMethod m, short i) =>
            i == 256 || m == ColorMethod.ByLayer ? new(ColorMethod.ByLayer, 256, 0) : i == 0 || m == ColorMethod.ByBlock ? new(ColorMethod.ByBlock, 0, 0) : new(ColorMethod.ByAci, i, 0);
        public static Color FromRgb(byte r, byte g, byte b) => new(ColorMethod.ByColor, 256, (r << 16) | (g << 8) | b);

        /// <summary>The RGB value; ACI 1–9 use the standard palette, other indexes a hue wheel.
        /// ByLayer and ByBlock have no RGB and return a transparent black with alpha 0 or 1.</summary>
        public System.Drawing.Color ColorValue
        {
            get
            {
                if (ColorMethod == ColorMethod.ByColor) return System.Drawing.Color.FromArgb(255, (_rgb >> 16) & 255, (_rgb >> 8) & 255, _rgb & 255);
                if (ColorMethod == ColorMethod.ByLayer) return System.Drawing.Color.FromArgb(0, 0, 0, 0);
                if (ColorMethod == ColorMethod.ByBlock) return System.Drawing.Color.FromArgb(1, 0, 0, 0);
                int[] basic = { 0, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
                if (ColorIndex < basic.Length) return System.Drawing.Color.FromArgb(255, System.Drawing.Color.FromArgb(basic[ColorIndex]));
                // Greys 250 to 255 come out 51, 91, … 251, so 255 is not quite white as it is in
                // AutoCAD's palette.
                if (ColorIndex >= 250) { int g = 51 + (ColorIndex - 250) * 40; return System.Drawing.Color.FromArgb(g, g, g); }
                // Indexes 10 to 249 turn 15° of hue per ten indexes and darken by 0.2 per pair of
                // last digits, so an odd index gives the same colour as the even one below it (11
                // as 10, pure red), where AutoCAD's palette makes odd indexes paler.
                double hue = (ColorIndex - 10) / 10 * 15.0, v = 1 - (ColorIndex % 10) / 2 * 0.2;
                int sector = (int)(hue / 60) % 6; double f = hue / 60 - Math.Floor(hue / 60);
                double[] rgb = sector switch { 0 => new[] { 1, f, 0 }, 1 => new[] { 1 - f, 1, 0 }, 2 => new[] { 0, 1, f }, 3 => new[] { 0, 1 - f, 1 }, 4 => new[] { f, 0, 1 }, _ => new[] { 1, 0, 1 - f } };
                return System.Drawing.Color.FromArgb((int)(rgb[0] * v * 255), (int)(rgb[1] * v * 255), (int)(rgb[2] * v * 255));
            }
        }

        public override string ToString() => ColorMethod switch
        {
            ColorMethod.ByLayer => "BYLAYER", ColorMethod.ByBlock => "BYBLOCK",
            ColorMethod.ByColor => $"{(_rgb >> 16) & 255},{(_rgb >> 8) & 255},{_rgb & 255}", _ => ColorIndex.ToString()
        };
    }

    public enum TransparencyMethod { ByLayer = 0, ByBlock = 1, ByAlpha = 2 }

    public struct Transparency
    {
        readonly byte _alpha; readonly TransparencyMethod _m;
        public Transparency(byte alpha) { _alpha = alpha; _m = TransparencyMethod.ByAlpha; }
        public byte Alpha => _alpha;
        public bool IsByLayer => _m == TransparencyMethod.ByLayer;
        public override string ToString() => _m == TransparencyMethod.ByAlpha ? "(" + _alpha + ")" : _m.ToString();
    }
}
