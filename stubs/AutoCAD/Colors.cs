// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Colors): ACI colours only.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3, Foreground = 0xC7, None = 0xC8 }

    public sealed class Color : Runtime.RXObject
    {
        public ColorMethod ColorMethod { get; private set; }
        public short ColorIndex { get; private set; }
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            if (colorIndex < 0 || colorIndex > 257) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "colour index out of range");
            return new Color { ColorMethod = colorMethod, ColorIndex = colorIndex };
        }
        public bool IsByLayer => ColorIndex == 256;
        /// <summary>
        /// Ignores the colour method, which AutoCAD's equality also compares.
        /// </summary>
        public override bool Equals(object o) => o is Color c && c.ColorIndex == ColorIndex;
        public override int GetHashCode() => ColorIndex;
        public override string ToString() => ColorIndex.ToString();
    }
}
