// Part of the AutoCAD stand-in: reads linetype names and descriptions from a .lin file (acad.lin ships beside the stand-in).
using System;
using System.Collections.Generic;
using System.IO;

namespace AcStub
{
    internal static class LinFile
    {
        internal static List<KeyValuePair<string, string>> Read(string filename)
        {
            string path = File.Exists(filename) ? filename : Path.Combine(Path.GetDirectoryName(typeof(LinFile).Assembly.Location), Path.GetFileName(filename));
            if (!File.Exists(path)) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.FileNotFound, "linetype file not found: " + filename);
            var l = new List<KeyValuePair<string, string>>();
            foreach (var line in File.ReadAllLines(path))
            {
                if (!line.StartsWith("*")) continue;
                int c = line.IndexOf(',');
                l.Add(new KeyValuePair<string, string>(c < 0 ? line.Substring(1) : line.Substring(1, c - 1), c < 0 ? "" : line.Substring(c + 1)));
            }
            return l;
        }
    }
}
