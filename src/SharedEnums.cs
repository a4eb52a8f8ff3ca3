/*
 * Public enumerations shared across the plugin: candidate kinds and review status, furnishing
 * strategy, placement hints and rules, rail modes, view directions and visibility modes.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

// ═══════════════════════════════════════════════════════════════════════════
//  FentaLix — shared enums.
// ═══════════════════════════════════════════════════════════════════════════

namespace FentaLix
{
    public enum CandidateKind
    {
        Wall,
        Opening,
        Room,
        Column,
        Furniture,
    }

    public enum CandidateStatus
    {
        /// <summary>
        /// Pending is 0, so a field of this type that is never set reads as Pending.
        /// </summary>
        Pending,
        Accepted,
        Rejected,
    }

    public enum FurnishStrategy
    {
        Template,
        Grid,
    }

    public enum PlacementHint
    {
        Free,
        AgainstWall,
        Corner,
        Centered,
        WallMounted,
        GridUnit,
    }

    /// <summary>
    /// Shares names with PlacementHint but not numeric values: AgainstWall is 1 there and 0 here,
    /// so the two enums correspond only by name.
    /// </summary>
    public enum PlacementRule
    {
        AgainstWall,
        Corner,
        Centered,
        WallMounted,
        CounterRun,
        GridUnit,
        Perimeter,
        Free,
    }

    public enum RailMode
    {
        None,
        Left,
        Right,
        Both,
        Auto,
    }

    public enum ViewDir
    {
        North,
        South,
        East,
        West,
    }

    public enum VisibilityMode
    {
        Cut,
        Visible,
        Hidden,
    }
}
