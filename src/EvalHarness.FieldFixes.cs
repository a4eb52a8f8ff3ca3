/*
 * Checks pure logic from three areas: the updater's version comparison and bundle-root detection,
 * whether the geometry fingerprint notices a wall point moving, and how stair footprints are
 * sized. It also registers a named check that thinking blocks survive streaming into the history.
 * Each inline lambda returns a message at the first failed check, otherwise it ends with Expect on
 * the last condition.
 */
using System;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    internal static partial class EvalHarness
    {
        private static void FieldFixPureCases(Result r)
        {
            Case(r, "update: version compare + bundle-root detection (self-serve updater)", () =>
            {
                // The feed version has three parts and the assembly version four, so 29 beats 28
                // numerically whatever the trailing part is.
                if (!UpdateChecker.IsNewer("0.29.0", "0.28.10.0"))
                {
                    return "0.29.0 must be newer than assembly 0.28.10.0";
                }
                // A trailing zero part must compare equal, so a zip of the running build is not
                // offered again.
                if (UpdateChecker.IsNewer("0.28.10", "0.28.10.0"))
                {
                    return "the zip's 0.28.10 IS the assembly's 0.28.10.0 — must not re-offer itself";
                }
                if (UpdateChecker.IsNewer("0.28.9", "0.28.10.0"))
                {
                    return "an older publish must never read as an update";
                }
                // Unparseable and empty feed strings must make IsNewer return false.
                if (UpdateChecker.IsNewer("banana", "0.28.10.0") || UpdateChecker.IsNewer("", "0.28.10.0"))
                {
                    return "unparseable feed versions must never trigger an install";
                }
                // The DLL sits two folders below the .bundle directory, so the root must be found
                // by walking up past Contents\Windows; the name check ignores case.
                string root = UpdateChecker.BundleRootFrom("C:\\Users\\t\\AppData\\Roaming\\Autodesk\\ApplicationPlugins\\DrarizaCore.bundle\\Contents\\Windows\\FentaLix.dll");
                if (root == null || !root.EndsWith("DrarizaCore.bundle", StringComparison.OrdinalIgnoreCase))
                {
                    return "bundle DLL path did not resolve to its .bundle root: " + (root ?? "(null)");
                }
                // A path with no .bundle ancestor must give null.
                return Expect(UpdateChecker.BundleRootFrom("C:\\dev\\melbelix_2\\load\\FentaLix.dll") == null, "a dev load\\ path must NOT read as an updatable bundle install");
            });

            Case(r, "field: thinking blocks survive the stream into the history (signature intact)", ThinkingBlocksSurviveStream);

            Case(r, "field: the self-test metrics detect a pure MOVE, not just a count change", () =>
            {
                FloorModel before = PlacementSample.WithWindows();
                // A second sample is built so the edit below can be compared against an untouched
                // one.
                FloorModel moved = PlacementSample.WithWindows();
                if (Executor.GeoFingerprint(before) != Executor.GeoFingerprint(moved))
                {
                    return "identical plans must fingerprint identically";
                }
                // Moves one centerline point 50 along X without changing any count, so only a
                // geometry-aware fingerprint can tell the plans apart.
                moved.Walls[0].Centerline[0] = moved.Walls[0].Centerline[0] + new Vector3d(50d, 0d, 0d);
                return Expect(Executor.GeoFingerprint(before) != Executor.GeoFingerprint(moved), "a 50 mm wall move left the fingerprint unchanged — edit_wall would self-test as 'no change' again");
            });

            Case(r, "field: stair proposals size the run from the solver (no 11/16-tread stairs)", () =>
            {
                // Width 1000 must come back unchanged, while a 3000 run must rise above 4000 and
                // come with a note explaining the change.
                var (width, run, note) = Advisor.StairFootprint("stair", 1000d, 3000d);
                if (width != 1000d || run < 4000d || note.Length == 0)
                {
                    return string.Format("a 3000 run at H3000 must be raised to the solved length (~4540): got {0:0}, ", run) + "note '" + Trunc(note) + "'";
                }
                // 5000 already exceeds the solved length, so it must be returned as given with an
                // empty note.
                var (_, longRun, longNote) = Advisor.StairFootprint("stair", 1000d, 5000d);
                if (longRun != 5000d || longNote.Length != 0)
                {
                    return "an already-long run must pass through untouched";
                }
                var (columnWidth, columnDepth, columnNote) = Advisor.StairFootprint("column", 400d, 400d);
                return Expect(columnWidth == 400d && columnDepth == 400d && columnNote.Length == 0, "non-stair elements must pass through untouched");
            });
        }
    }
}
