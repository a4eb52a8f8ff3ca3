using System;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>A placed component: position, rotation, scale, layer and a type key.</summary>
    public sealed class ComponentRecord
    {
        public Guid Id;
        /// <summary>
        /// Rotation is in radians; scale is a uniform factor, where 1 means full size.
        /// </summary>
        public string Family = "chair";
        public string TypeKey = "procedural";
        public Point3d Position;
        public double Rotation;
        public double Scale = 1.0;
        public string Layer = "A-FURN";
        /// <summary>Carried over from the solver's placed item.</summary>
        public bool Mirror;
        public string Tail = "";

        /// <summary>Owning room. Empty if unstamped.</summary>
        public Guid RoomId = Guid.Empty;
    }
}
