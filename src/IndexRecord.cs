using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    // One row of the locus index as the reader consumes it. Identity fields
    // (handle/layer/room) are optional, so answers can cite the same
    // handle+guid+file+desc pairs.
    public sealed class IndexRecord
    {
        /// <summary>
        /// The key's parts are joined with '|', so the file, handle and guid parts must not
        /// themselves contain '|'.
        /// </summary>
        public string Key = "";                 // composite key "file|handle|guid"
        public string File = "";
        public string Handle = "";
        public string Guid = "";
        /// <summary>
        /// -1 marks an unknown level.
        /// </summary>
        public int Level = -1;
        public string Type = "";
        public string Sub = "";
        public string Layer = "";
        public string Room = "";
        /// <summary>
        /// This holds four numbers. All zeros means no extent is recorded.
        /// </summary>
        public double[] Bbox = new double[] { 0, 0, 0, 0 };
        public string Params = "";
        public string Desc = "";                // the training text the model saw
        /// <summary>
        /// Empty means no embedding. A record with no vector has nothing to compare in a vector
        /// search.
        /// </summary>
        public float[] Vec = Array.Empty<float>();
        public string LspBlockId = "";
        public string LineRange = "";
    }

    // Filter set for index lookups.
    public sealed class IndexFilter
    {
        /// <summary>
        /// A null filter field means the lookup is not constrained on that field.
        /// </summary>
        public int? Level;
        public string Type;
        public string File;
        public string Layer;
        public string Room;
        public string Text;
        /// <summary>
        /// This caps the number of results returned. It defaults to 25 when the caller leaves it
        /// unset.
        /// </summary>
        public int Limit = 25;
    }
}
