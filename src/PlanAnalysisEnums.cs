/*
 * Three internal enumerations: kinds of circulation node, critique severity from Info through
 * Fail, and room zone categories.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using HostAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace FentaLix
{
    internal enum CircNodeKind { Outside, Room, Stair, Untraced }

    internal enum CritiqueSeverity { Info, Warn, Fail }

    internal enum RoomZone { Public, Private, Service }
}
