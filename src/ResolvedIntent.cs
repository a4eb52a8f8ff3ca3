/*
 * ResolvedIntent is a mutable record of what a request resolved to: its action, target files,
 * handles and points, searched regions, intended change, proposed path, optional clarifying
 * question and confidence. ToJson turns these into one compact JSON string. It leaves out
 * ProposedPolyline and Report. WallNode is a separate plain holder pairing a point with a count, a
 * kind string and a list of wall Guids.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FentaLix
{
    /// <summary>The resolved intent of a request: action, target files,
    /// handles and points, an optional proposed polyline, searched regions,
    /// the intended change, proposed path, clarifying question and
    /// confidence, serialised to JSON by <see cref="ToJson"/>.</summary>
    public sealed class ResolvedIntent
    {
        public string Action = "query";
        public List<string> TargetFiles = new List<string>();
        public List<string> TargetHandles = new List<string>();
        public List<Point3d> TargetPoints = new List<Point3d>();
        public List<Point3d> ProposedPolyline = new List<Point3d>(); // optional
        public List<string> LspRegions = new List<string>();
        public string IntendedChange = "";
        /// <summary>
        /// Written as-is into "proposedPath"; an unset intent reports "tool-call".
        /// </summary>
        public string ProposedPath = "tool-call";
        public string ClarifyingQuestion = "";
        /// <summary>
        /// Defaults to 0 and is serialised rounded to two decimals, so 0.876 becomes 0.88.
        /// </summary>
        public double Confidence;
        public string Report = ""; // human-readable

        public string ToJson()
        {
            // Points keep only X and Y, each rounded to a whole unit, so (1234.6, 50.2, 0) becomes
            // "1235,50".
            var o = new JsonObject
            {
                ["action"] = Action,
                ["targetFiles"] = new JsonArray(TargetFiles.Select(f => (JsonNode)f).ToArray()),
                ["targetHandles"] = new JsonArray(TargetHandles.Select(h => (JsonNode)h).ToArray()),
                ["targetPoints"] = new JsonArray(TargetPoints.Select(p => (JsonNode)string.Format("{0:0},{1:0}", p.X, p.Y)).ToArray()),
                ["lspRegions"] = new JsonArray(LspRegions.Select(r => (JsonNode)r).ToArray()),
                ["intendedChange"] = IntendedChange,
                ["proposedPath"] = ProposedPath,
                ["confidence"] = Math.Round(Confidence, 2),
            };
            // The "clarifyingQuestion" key appears only when a question is set, so an empty
            // question adds nothing to the JSON.
            if (ClarifyingQuestion.Length > 0) o["clarifyingQuestion"] = ClarifyingQuestion;
            return o.ToJsonString();
        }
    }

    public sealed class WallNode
    {
        public Point3d P;
        public int Arms;
        public string Kind = "";
        public List<Guid> Walls = new List<Guid>();
    }
}
