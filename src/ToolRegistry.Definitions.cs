/*
 * Builds the catalogue of callable drawing tools as a JSON array. Each entry comes from Def, given
 * a tool name, a long usage description and a parameter schema built by Props or one of its
 * point-array variants, sometimes followed by extra parameter names. Definitions allocates the
 * array, appends every entry in a fixed order and returns it, so callers see the tools in the
 * order written here. The descriptions also spell out the order in which tools must be called
 * together: propose then place, index then region then edit, stage then review then build. They
 * say which calls need an explicit confirm=true after user approval.
 */
using System.Text.Json.Nodes;

namespace FentaLix
{
    internal static partial class ToolRegistry
    {
        /// <summary>
        /// Builds a new array on each call, so a caller can change the result without affecting
        /// later calls. Entries are appended in source order, and that order is the order of the
        /// returned list. Each name string is the identifier a caller uses to pick a tool, so names
        /// must stay distinct: adding a second entry under an existing name gives two entries with
        /// that name. The argument shapes differ: Props takes only scalar tuples, PropsWithPoints
        /// first takes a point-array name and description, and PropsWith2Arrays takes two name and
        /// description pairs.
        /// </summary>
        internal static JsonArray Definitions()
        {
            // Single accumulator for every Def result. Nothing else touches it before it is
            // returned.
            var a = new JsonArray();

            // Only one optional string, floor, and no names follow the schema, so a bare call with
            // no arguments is the host overview. The floor spec forms listed here (index,
            // 'ground', 'L2', a level name, a file fragment) are the ones later entries point back
            // to, for example critique_plan's 'as read_drawing takes'. Changing them here means
            // checking those references.
            a.Add(Def("read_drawing",
                "Read the current state: project manifest, levels, object counts, and — when 'floor' is given " +
                "(index, 'ground', 'L2', a level name or file fragment) — that floor's REAL contents read through the " +
                "xref (walls with centerlines, rooms, openings, stairs, columns). Use this to verify what exists before " +
                "and after acting.",
                Props(("floor", "string", "Optional floor spec; omit for the host/project overview only."))));
            // Read-only analysis. Leaving out floor widens the scope to every floor plus the
            // vertical stair link, and both the tool text and the floor description say so. Keep
            // the two in step when editing either one. The text asks the caller to quote measured
            // mm values and rule ids instead of estimating from coordinates.
            a.Add(Def("analyze_circulation",
                "Run the deterministic circulation/connectivity analysis (Stage 26): builds the room/door graph of a " +
                "floor (entrance, rooms, corridors, stair as nodes; doors as edges) and reports, with measured mm values " +
                "and KB rule citations — per-room reachability from the entrance, the narrowest width along each best " +
                "route, room-through-room routing (en-suite excepted), dead-end corridors, corridor/door widths vs the " +
                "KB minimums, and stair reachability (all floors when 'floor' is omitted, including the vertical-link " +
                "summary). READ-ONLY — nothing changes; failing rooms/doors are ghost-highlighted transiently. Use this " +
                "for any 'is X reachable / wide enough / a good route' question instead of estimating from coordinates, " +
                "and quote its numbers and rule ids in your answer.",
                Props(("floor", "string", "Optional floor spec (index, 'ground', 'L2', a level/file name); omit to analyze every floor plus the vertical stair link."))));
            // Two optional strings and no names after the schema. Leaving out floor means every
            // floor, and building falls back to residential. The 'near' and 'no-door' pair kinds
            // are checked against different evidence: shared walls or doors for the first, real
            // door topology for the second.
            a.Add(Def("check_adjacency",
                "Check the plan's room adjacencies against the KB's desired-adjacency matrix for a building type " +
                "(Stage 27): 'near' pairs (kitchen near dining) verified by shared walls / connecting doors, 'no-door' " +
                "pairs (a toilet must not open into the kitchen) verified against the real door topology. READ-ONLY; " +
                "returns satisfied/violated per pair with KB rule citations. Use for 'is the layout sensible / can the " +
                "toilet open there' questions and quote its findings.",
                Props(("floor", "string", "Optional floor spec; omit to check every floor."),
                      ("building", "string", "Building type key (residential, hotel, office, …); default residential."))));
            // One optional floor, and the omit case means every floor. Plot setback checks apply
            // only when a boundary polyline exists on the SITE/BOUNDARY layer, so a drawing
            // without one gets the other checks only.
            a.Add(Def("check_clearances",
                "Run the deterministic clearance/offset checks (Stage 27): door swings (a door that cannot open 90° on " +
                "any hinge/side), sliver wall offsets, plot setbacks when a site boundary polyline exists (SITE/BOUNDARY " +
                "layer), and furniture gaps from real catalog footprints — each against the KB minimums, with measured " +
                "mm values and rule citations. READ-ONLY; failing spots are ghost-highlighted transiently.",
                Props(("floor", "string", "Optional floor spec; omit to check every floor."))));
            a.Add(Def("score_placement",
                "Score candidate locations for an element (stair, room, column, …) against the KB rules (Stage 27): " +
                "reachability of the containing room, centrality to the circulation core, footprint fit + wall " +
                "clearance, not blocking doors/windows, column-grid alignment, and vertical stacking over other floors' " +
                "stairs — returning a ranked list with the per-aspect breakdown and measured values so you can explain " +
                "WHY one spot beats another. Pass points to score specific spots, or OMIT points to auto-generate " +
                "ranked candidates from the plan's public rooms. READ-ONLY — analysis only, nothing is placed; " +
                "candidates are ghost-highlighted. Quote the breakdown lines (they already cite the rules) in your answer.",
                PropsWithPoints("points", "Optional candidate points [[x,y],…] (host mm); omit to auto-generate candidates.",
                    ("element", "string", "What is being placed: stair (default), room, column, …"),
                    ("floor", "string", "Optional floor spec; default: the first/only floor."),
                    ("width", "number", "Footprint width in mm; default 1000 (stair)."),
                    ("depth", "number", "Footprint depth in mm; default 2000 (stair)."))));
            // Same parameter set as score_placement, but element is limited to stair or column.
            // Unlike scoring, it stores a proposal session that place_proposal later reads by
            // option number. The text tells the caller to stop after presenting the options, so
            // the two calls are always separated by a user decision.
            a.Add(Def("propose_placements",
                "PROPOSE ranked placements for an element (stair, column) as DRY-RUN GHOSTS (Stage 28): scores " +
                "candidates (auto-generated from the plan's public rooms, or the points you pass), ghost-highlights " +
                "each footprint in the drawing, stores the proposal session and returns the advisory brief — " +
                "recommendation + per-aspect why (rules cited, values measured) + pros/cons + alternatives. NOTHING " +
                "IS BUILT. Present the options to the user and STOP — the user picks; only then place_proposal builds " +
                "their pick. Never treat a proposal as consent.",
                PropsWithPoints("points", "Optional candidate points [[x,y],…] (host mm); omit to auto-generate candidates.",
                    ("element", "string", "stair (default) or column."),
                    ("floor", "string", "Optional floor spec; default: the first/only floor."),
                    ("width", "number", "Footprint width in mm; default 1000 (stair)."),
                    ("depth", "number", "Footprint depth in mm; default 2000 (stair)."))));
            // The build step of the proposal loop. Both option and confirm are listed after the
            // schema. Option numbers 1..N refer to the stored proposal's order. For example, if
            // three options were shown and the user picked the second, the call is option=2 with
            // confirm=true. The placement uses the stored coordinates, not new ones, and the
            // session closes after a successful build, so a second call needs a new proposal.
            a.Add(Def("place_proposal",
                "Place ONE option from the current placement proposal through the deterministic engine " +
                "(stair/column), at the proposal's exact stored coordinates — the confirm-gated 'act' step of the " +
                "advisory loop. Call ONLY after the user explicitly picked an option in chat and approved building it, " +
                "then pass confirm=true. The turn's checkpoint covers the change (RESTORE undoes it); the session " +
                "closes on success.",
                Props(("option", "number", "The option number the USER picked (1..N from the proposal)."),
                      ("confirm", "boolean", "Must be true, and only after the user's explicit pick + approval.")),
                "option", "confirm"));
            // One string parameter, request, named after the schema. Its host-mm results are what
            // later entries ask for as input: column points, grid xs/ys, section cut endpoints and
            // edit_wall's at point. That is why those descriptions point back to resolve_target
            // instead of letting coordinates be invented.
            a.Add(Def("resolve_target",
                "Run Drariza's deterministic target finder on a natural-language request (e.g. 'every junction and corner " +
                "of the ground floor', 'the staircase on L1'). Returns real counts, locations (host mm) and a proposed " +
                "path as a ResolvedIntent JSON, and highlights the points in the drawing. Use it to get exact target " +
                "points before executing; never invent coordinates the resolver can give you.",
                Props(("request", "string", "The request to resolve, in plain words.")),
                "request"));
            // points is named after the schema and needs at least two entries. The default width
            // depends on role: 200 mm exterior and 150 mm interior. Because role itself defaults
            // to exterior, leaving out both gives a 200 mm wall. hatch defaults to false, unlike
            // column poché below, which defaults to true.
            a.Add(Def("draw_wall",
                "Draw one wall from a centerline point path. The centerline is the editable master; clean double-line " +
                "faces are generated by the healer. Points over a floor xref auto-route the wall into that floor's file.",
                PropsWithPoints("points", "Centerline points [[x,y],[x,y],…], at least two.",
                    ("width", "number", "Wall width in mm; default 200 exterior / 150 interior."),
                    ("role", "string", "'exterior' (default) or 'interior'."),
                    ("hatch", "boolean", "Poché the wall faces; default false.")),
                "points"));
            // Nested schema: PropsWithPoints builds the points array plus the optional width, then
            // AddPointsProp receives that result with a second point parameter, at. Both at and
            // points are named after it. points is the whole new centerline, not an offset. For
            // example, to move a wall from (0,0)-(4000,0) up by 300 mm, pass at=[[2000,0]] and
            // points=[[0,300],[4000,300]]. Hosted openings keep their distance along the wall.
            a.Add(Def("edit_wall",
                "Move, extend, shorten or reshape an EXISTING wall by replacing its centerline outright — the " +
                "deterministic alternative to the LISP-editorial path for 'shift/extend/shorten this wall'. Pass at:[[x,y]] " +
                "(one point on or near the wall's CURRENT centerline — from resolve_target or read_drawing) to identify " +
                "which wall, and points:[[x,y],…] for its NEW centerline (same convention as draw_wall: the whole " +
                "centerline, not a delta/offset). Openings already hosted on the wall stay at the same distance-along " +
                "and re-home onto the new geometry automatically; the wall (and any room whose boundary depends on it) " +
                "heals/re-traces once afterward. Points over a floor xref route the edit into that floor's file. Never " +
                "fall back to reading/editing the canonical .lsp for a plain wall move — this tool IS the direct engine path.",
                AddPointsProp(
                    PropsWithPoints("points", "The wall's NEW centerline [[x,y],[x,y],…], at least two points.",
                        ("width", "number", "Optional: also change the wall's width in mm.")),
                    "at", "One point on/near the wall's CURRENT centerline, identifying which wall to edit."),
                "at", "points"));
            // replace defaults to true, so rerunning over the same points updates columns in place
            // instead of stacking them. replace=false is the only way to stack. depth defaults to
            // width, so width 300 alone gives a 300 x 300 column. poche defaults to true here, the
            // reverse of draw_wall's hatch default.
            a.Add(Def("create_column_layout",
                "Place one or many structural columns, one at each [x,y] point (e.g. the corner/junction points from " +
                "resolve_target). Columns get XData, land on the COLS layer and the walls heal around them (de-clash) " +
                "automatically. Points over a floor xref route the columns into that floor's file. By default an " +
                "existing column already sitting at a point is REPLACED (so re-running with new width/poche upgrades " +
                "in place, never stacks duplicates); pass replace=false to stack anyway.",
                PropsWithPoints("points", "Column centre points [[x,y],…].",
                    ("width", "number", "Column width/diameter in mm; default from Config."),
                    ("depth", "number", "Column depth in mm; default = width."),
                    ("round", "boolean", "Round instead of rectangular; default false."),
                    ("poche", "boolean", "Solid poché fill; default TRUE (structural columns read solid in plan)."),
                    ("replace", "boolean", "Replace any existing column at each point; default true.")),
                "points"));
            // Deletes only the nearest column per point within the radius. The default tolerance
            // is 600 mm, while delete_objects uses 1000 mm for a parameter with the same name, so
            // the same point can match differently in the two tools. Both the host and the floor
            // file under the point are searched.
            a.Add(Def("delete_columns",
                "Delete the column nearest each [x,y] point (within tolerance), including its poché fill; the walls heal back. Searches the host drawing AND the floor file under each point. Use with coordinates from resolve_target or read_drawing.",
                PropsWithPoints("points", "Points at/near the columns to delete [[x,y],…].",
                    ("tolerance", "number", "Search radius in mm around each point; default 600.")),
                "points"));
            // No names follow the schema because the schedule kind needs no points, as the points
            // description states. With kind left as 'any', hatch, room, wall, schedule and plain
            // are never matched, so deleting a wall only happens when kind=wall is passed. The
            // aliases (furniture, fixture, view, elevation, table, sketch, line) are accepted by
            // text only: the schema declares kind as a plain string.
            a.Add(Def("delete_objects",
                "Delete Drariza objects near each [x,y] point: stairs (block + record + schedules), components/furniture, beams/slabs/plinths/parapets, columns, walls, or AI-editorial geometry " +
                "(deleting one entity of an editorial region removes the WHOLE region). Searches the host drawing AND the floor file under each point; walls re-heal. This is the tool for 'remove that stair / that furniture / that hatch / that wall / the schedule tables / the edited geometry' — never try to empty a .lsp region instead, and never edit_wall a wall down to nothing to fake a delete.",
                PropsWithPoints("points", "Points at/near the objects to delete [[x,y],…] — for wall, a point near its CENTERLINE (from read_drawing/resolve_target). Required for every kind except schedule (the schedule stack is one object at one anchor — no points needed).",
                    ("kind", "string", "Restrict what may be deleted: stair, component (alias: furniture, fixture), column, beam, slab, plinth, parapet, section (alias: view, elevation — one entity of a stored view takes the WHOLE view + its record; use for a view misplaced into a floor file), editorial, hatch (a hatch fill near the point), room (the room definition + label + floor tile; walls and furniture stay), wall (the single wall NEAREST each point — its centerline master; the derived double-line faces and any hosted doors/windows go with it, and the result names every deleted wall; MUST be named explicitly, never implied by 'any'), schedule (alias: table — the whole CCSCHED table stack; deletion also stops its auto-refresh so it stays gone), plain (alias: sketch, line — hand-drawn untagged geometry; NEVER fake-delete by collapsing .lsp regions), or any (default — hatch, room, wall, schedule and plain only match when named explicitly)."),
                    ("tolerance", "number", "Search radius in mm around each point; default 1000."))));
            a.Add(Def("draw_grid",
                "Draw a structural grid (numbered vertical + lettered horizontal lines with bubbles). PREFER explicit " +
                "positions: xs = the X of every vertical line, ys = the Y of every horizontal line (host mm) — real " +
                "bays are rarely uniform, so put the lines exactly ON the column coordinates from resolve_target. " +
                "Alternatively pass a uniform grid (origin + cols/col_spacing/rows/row_spacing). Drawn over a floor " +
                "xref, the grid routes into that floor's file.",
                PropsWith2Arrays(("xs", "X coordinates (mm) of the vertical grid lines, left to right."), ("ys", "Y coordinates (mm) of the horizontal grid lines, bottom to top."),
                    ("origin_x", "number", "Uniform mode: grid origin X in mm."),
                    ("origin_y", "number", "Uniform mode: grid origin Y in mm."),
                    ("cols", "integer", "Uniform mode: number of vertical grid lines."),
                    ("col_spacing", "number", "Uniform mode: spacing between vertical lines in mm."),
                    ("rows", "integer", "Uniform mode: number of horizontal grid lines."),
                    ("row_spacing", "number", "Uniform mode: spacing between horizontal lines in mm."))));
            // All four window coordinates are named after the schema. Only grid entities lying
            // entirely inside the window are removed. To drop a single vertical line at X=6000, a
            // window such as x1=5900, x2=6100 must also reach down far enough in Y to contain that
            // line's number bubble, or the bubble stays.
            a.Add(Def("delete_grid",
                "Delete structural grid lines/bubbles (AXIS layer) lying fully inside the window (x1,y1)-(x2,y2) — searches the host drawing and the floor file under the window. To remove one wrong vertical line, use a thin tall window around its X that also covers its number bubble below the plan; a window around everything clears the whole grid.",
                Props(("x1", "number", "Window corner X."), ("y1", "number", "Window corner Y."), ("x2", "number", "Opposite corner X."), ("y2", "number", "Opposite corner Y.")),
                "x1", "y1", "x2", "y2"));
            // The cut line endpoints x1..y2 are named after the schema, while view_direction
            // (default South) and the placement point are optional. Leaving out place_x and
            // place_y lets the view be placed away from the plans. The view is described as live,
            // so editing the model later changes it without another call.
            a.Add(Def("draw_section",
                "Generate a full-height LIVE building section from a cut line across a plan: walls/columns poché, beams, slab bands, stairs, openings, plinth/parapet across all levels. The view auto-updates when the model changes. Use the exact cut-line endpoints from resolve_target when cutting through a named target.",
                Props(("x1", "number", "Cut line start X (in a reference plan)."), ("y1", "number", "Cut line start Y."),
                      ("x2", "number", "Cut line end X."), ("y2", "number", "Cut line end Y."),
                      ("view_direction", "string", "Which way the section looks: North, South (default), East or West."),
                      ("place_x", "number", "Optional view placement X; omitted = auto-placed clear of the plans."),
                      ("place_y", "number", "Optional view placement Y.")),
                "x1", "y1", "x2", "y2"));
            // Only face is named after the schema. The inside point chooses which building to
            // elevate when there are several, and falls back to the plan centre. The view line
            // itself is never passed: it is computed just outside the chosen face.
            a.Add(Def("draw_elevation",
                "Generate a LIVE elevation of one building face (storey outlines, openings at true heights, chajjas, grid " +
                "bubbles, level ladder). The view line is computed automatically just outside the chosen face.",
                Props(("face", "string", "Which face: North, South, East or West."),
                      ("inside_x", "number", "Optional X of a point INSIDE the plan to elevate (picks the building when several); omitted = plan centre."),
                      ("inside_y", "number", "Optional Y of that inside point."),
                      ("place_x", "number", "Optional view placement X; omitted = auto-placed clear of the plans."),
                      ("place_y", "number", "Optional view placement Y.")),
                "face"));
            // x and y are named after the schema and pick the nearest wall, so the point must lie
            // on or near a wall. width and type fall back to configured and catalogue defaults.
            // The wall break and swing come from healing, not from this call's arguments.
            a.Add(Def("add_door",
                "Place a door on the wall nearest [x,y] (the point must be on/near a CC wall; over a floor xref it routes into the floor file). " +
                "The wall break and swing symbol are generated by the healer.",
                Props(("x", "number", "Point on the host wall, X."), ("y", "number", "Point on the host wall, Y."),
                      ("width", "number", "Opening width in mm; default from Config."),
                      ("type", "string", "Door type key from the catalog; default the standard type.")),
                "x", "y"));
            // The text defines its behaviour only by reference to add_door ('same behaviour as
            // add_door'). Changing add_door's description therefore also changes what this entry
            // tells the caller.
            a.Add(Def("add_window",
                "Place a window on the wall nearest [x,y] — same behaviour as add_door.",
                Props(("x", "number", "Point on the host wall, X."), ("y", "number", "Point on the host wall, Y."),
                      ("width", "number", "Opening width in mm; default from Config."),
                      ("type", "string", "Window type key from the catalog; default the standard type.")),
                "x", "y"));
            // Only the locating x and y are named after the schema. type, width and flip are each
            // optional and can be combined in one call. flip cycles the hand or swing on each call
            // rather than setting a value, so calling it twice moves through successive sides.
            a.Add(Def("swap_opening",
                "Change the door/window nearest [x,y]: type and/or width and/or flip the hand/swing. The wall re-heals automatically.",
                Props(("x", "number", "Point near the opening, X."), ("y", "number", "Point near the opening, Y."),
                      ("type", "string", "New type key (optional)."), ("width", "number", "New width in mm (optional)."),
                      ("flip", "boolean", "Cycle the hand/swing side (optional).")),
                "x", "y"));
            // Only the locating point is taken. The opening nearest to it is removed and the wall
            // closes again, so no width or type needs to be known.
            a.Add(Def("delete_opening",
                "Delete the door/window nearest [x,y]; the wall heals closed.",
                Props(("x", "number", "Point near the opening, X."), ("y", "number", "Point near the opening, Y.")),
                "x", "y"));
            // No names follow the schema, so every field has a default. Floors are limited to
            // 1..50, the floor-to-floor height defaults to 3000 mm, and xrefs are laid out along X
            // with a 40000 mm spacing from base_x and base_y. The text requires the host drawing
            // to be saved first. It calls the setup idempotent: rerunning adds only missing
            // floors.
            a.Add(Def("setup_project",
                "Set up the PROJECT / FILE / FLOOR STRUCTURE before drawing a building (Stage 13, non-interactive): " +
                "creates the project manifest, the stacked levels, ONE DWG FILE PER FLOOR and xrefs them side by side into " +
                "this host drawing. Do this FIRST for any multi-storey design (or when the user names floors) — then draw " +
                "each floor's plan over its xref spot and the drawing tools route the geometry into that floor's file " +
                "automatically. Requires the host drawing to be SAVED (the files live next to it); idempotent — re-running " +
                "adds only missing floors. A quick single-floor sketch in an unsaved drawing can skip this and draw in the " +
                "host directly.",
                Props(("project", "string", "Project name; default: the DWG file name."),
                      ("floors", "number", "Number of storeys (1..50); default 1."),
                      ("names", "string", "Optional comma-separated floor names ('Ground,First,Terrace'); default Ground / Level N."),
                      ("height", "number", "Floor-to-floor height in mm; default from Config (3000)."),
                      ("base_x", "number", "X of floor 0's xref insert in the host; default 0."),
                      ("base_y", "number", "Y of the xref row; default 0."),
                      ("spacing", "number", "X gap between floor xrefs; default 40000."))));
            // Only loops of 1.5 m² or more become rooms. In drawing units of mm that is 1,500,000
            // mm², so for example a 1000 x 1200 mm enclosure (1.2 m²) is skipped. Loops that
            // already have a room are skipped, which makes reruns add only new rooms.
            // Corridor-shaped loops get the corridor type, and others get placeholder names to set
            // later.
            a.Add(Def("detect_rooms",
                "Create ROOMS from the walls already drawn: walks the CC wall centerline graph (view-independent, " +
                "exact), finds every enclosed loop of 1.5 m2 or more that has no room yet, and creates each as a " +
                "room record with boundary + area tag + its boundary doors. Corridor-shaped loops are typed " +
                "'corridor' (a stated default — retype if wrong); others get placeholder names to be set with " +
                "create_room or by asking the user. Idempotent (existing rooms are skipped). ALWAYS call this after " +
                "drawing a wall layout — rooms are what the circulation/adjacency analyses and furnishing read; " +
                "never invent room corners yourself when the walls already enclose them.",
                Props(("floor", "string", "Optional floor spec (index, 'ground', 'L2', file fragment); omit for the active/host drawing."))));
            // x and y are named after the schema even when corners is given, so a point inside the
            // room is always passed. corners is the fallback for when wall tracing does not close
            // around that point. Name and room_type are optional, and detect_rooms' placeholder
            // names can be replaced through this call or by asking the user.
            a.Add(Def("create_room",
                "Create a Room from the closed wall loop around the point [x,y]: walks the CC wall centerline graph " +
                "(view-independent, exact) for the enclosing loop and records boundary doors. Over a floor xref the room " +
                "is written into the floor file. If the walls don't close around the point, pass corners to define the boundary polygon explicitly.",
                PropsWithPoints("corners", "Optional explicit room boundary polygon [[x,y],…] in host coords — use when boundary tracing fails or the exact shape is known.",
                    ("x", "number", "A point INSIDE the room, X."), ("y", "number", "A point INSIDE the room, Y."),
                    ("name", "string", "Room name (optional)."), ("room_type", "string", "Room type key, e.g. bedroom, kitchen, toilet (optional).")),
                "x", "y"));
            // No names follow the schema. Passing x and y limits tagging to one room, while
            // leaving both out tags every room in the host and in all floor files. Passing only
            // one of the two is not described.
            a.Add(Def("tag_room_areas",
                "Tag rooms with their name + area label. With [x,y]: tags the one room at that point. WITHOUT x/y: tags EVERY room in the project (host + all floor files) — use this for 'label the rooms'.",
                Props(("x", "number", "Optional point inside one room, X."), ("y", "number", "Optional point inside one room, Y."))));
            // The room must already exist. Refurnishing replaces the existing furniture in place,
            // so the same template giving little visible change counts as success. variant is an
            // integer 0-3 with default 0 and is the way to get a different arrangement. room_type
            // is needed when the room has no templated type.
            a.Add(Def("furnish_room",
                "Furnish the room at [x,y] from its type's template (deterministic solver: fits everything, avoids walls/columns/stairs/door swings; kitchen counters, beds, sofas, WC/basin/shower, floor tile). The room must exist (create_room). Re-furnishing a furnished room REPLACES its furniture in place — same template = little or no visible change, which is success. Use a different variant for a new arrangement, or delete_objects kind=furniture to clear first.",
                Props(("x", "number", "A point inside the room, X."), ("y", "number", "A point inside the room, Y."),
                      ("room_type", "string", "Assign/override the room type first (needed when the room has no templated type)."),
                      ("variant", "integer", "Arrangement variant 0-3; default 0.")),
                "x", "y"));
            // Behaviour depends on how many corners are passed. None: the engine picks a default
            // spot along an exterior wall. Two: entry plus first-flight direction, shaped by
            // 'shape'. Three or more: an explicit footprint path used as given. No names follow
            // the schema, so the zero-corner form stays valid. side is 1 or -1, and leaving it out
            // selects the automatic side. Placements that break the site rules are refused with
            // nothing drawn.
            a.Add(Def("draw_stair",
                "Draw a staircase. DEFAULT SHAPE IS A FOLDED U (dog-leg switchback — the standard house stair). When the user gave NO location, OMIT corners entirely — the engine places the stair itself at the fixed default spot (a U whose first flight runs along an EXTERIOR wall) and reports where; NEVER invent corner coordinates. With a location: pass TWO corner points (the entry point and a point along the first flight's direction) and the engine builds the balanced U itself, folding to whichever side fits the room. SITE RULES are enforced by the engine, not optional: the body must stay inside its room, clear of every wall face, the entry approachable, and one long side must run along a wall (an EXTERIOR wall preferred) — impossible placements are refused with nothing drawn. Riser/tread solve from the floor height (2R+T rule); landings at turns; plan block + record + schedules update; the section system reads the same record. The result reports the profile (Flight -> Landing -> Flight) — check it matches the intent.",
                PropsWithPoints("corners", "Corner points [[x,y],…]. OMIT when the user named no location (the engine picks the default exterior-wall spot). Two points = entry + first-flight direction (shaped per 'shape'); three or more = the explicit footprint-edge path with a corner at each turn (your geometry is used as given).",
                    ("shape", "string", "'U' (default — used whenever the user did NOT name a shape) or 'straight'. Pass 'straight' ONLY when the user explicitly asked for a straight flight; for an L or custom shape pass 3+ corners instead."),
                    ("floor_height", "number", "Floor-to-floor height H in mm; default from Config."),
                    ("width", "number", "Stair width in mm; default 1000."),
                    ("side", "integer", "Which side of the corner path the body extends: 1 or -1. OMIT for AUTO (recommended) — the body extends away from the wall nearest the first corner, so the stair stays inside the stairwell."))));
            // points is named after the schema and needs at least two entries. Level is an integer
            // index with default 0, and the default section is 230 mm wide by 450 mm deep. The
            // text says level, width and depth go on as XData, which is what sections read to
            // place the beam at its true height.
            a.Add(Def("draw_beam",
                "Draw a beam along a path with level + width/depth XData so sections derive its true elevation.",
                PropsWithPoints("points", "Beam path points [[x,y],…], at least two.",
                    ("level", "integer", "Building level index; default 0."), ("width", "number", "Beam width in mm; default 230."),
                    ("depth", "number", "Beam depth in mm; default 450.")),
                "points"));
            // points is named after the schema and needs at least three entries, one more than the
            // beam path, since a slab boundary encloses an area. Thickness falls back to a value
            // taken from the level rather than a fixed number.
            a.Add(Def("draw_slab",
                "Draw a floor slab boundary with level + thickness XData for the section system.",
                PropsWithPoints("points", "Slab boundary points [[x,y],…], at least three.",
                    ("level", "integer", "Building level index; default 0."), ("thickness", "number", "Slab thickness in mm; default from the level.")),
                "points"));
            // The boundary is chosen in order: a point inside a room uses that room's stored
            // boundary, otherwise corners give an explicit polygon, otherwise the boundary is
            // traced around the point. x and y are named after the schema even when corners is
            // passed. color takes a name or an ACI number 1-255 and defaults to ByLayer.
            a.Add(Def("hatch_area",
                "Hatch a closed area on A-HATCH. A point inside a ROOM hatches the room's stored boundary (works on any floor, any zoom — use this for 'hatch the rooms'); corners hatch an explicit polygon; otherwise the boundary is traced around the point like CCHATCH. Routed into the floor file under the point/corners.",
                PropsWithPoints("corners", "Optional explicit boundary polygon [[x,y],…] in host coords (e.g. a stair landing or any region that isn't a room).",
                    ("x", "number", "A point inside the area, X."), ("y", "number", "A point inside the area, Y."),
                    ("pattern", "string", "ANSI31 (default), SOLID, NET, CONCRETE, or any AutoCAD pattern name."),
                    ("scale", "number", "Hatch scale; default the annotation scale."),
                    ("color", "string", "Optional hatch colour: red, yellow, green, cyan, blue, magenta, white, gray, orange, or an ACI number 1-255; default ByLayer.")),
                "x", "y"));
            // corners must be exactly the window's two opposite corners, and the window's minimum
            // corner is what lands on dest_x, dest_y. For example, the window
            // [[1000,2000],[9000,8000]] has minimum corner (1000,2000), and dest_x=21000,
            // dest_y=2000 shifts the copy 20000 mm in X. The source is never deleted, and columns
            // and stairs are only counted, not copied.
            a.Add(Def("copy_objects",
                "COPY part of the plan — the CC walls whose whole centerline sits inside the window, their doors/windows, rooms (records + tags) and furniture — to another floor FILE or another spot, WITHOUT redrawing. " +
                "'Move/shift the plan to the ground floor' = copy_objects with to:<floor>, then (only after the user's explicit go-ahead) delete_objects on the originals — NEVER re-generate a layout over a drawing that still holds content. " +
                "Everything is reconstructed through the standard engines (healed walls, hosted openings, tagged rooms); this tool never deletes the source. " +
                "Columns/stairs are counted in the reply, not copied — re-place them at the destination.",
                PropsWithPoints("corners", "The window's two OPPOSITE corners [[x0,y0],[x1,y1]] around the part to copy, host coords.",
                    ("to", "string", "Target floor (its name, file fragment, or 'L<n>'); omit or 'host' = copy within this drawing."),
                    ("dest_x", "number", "Host X where the window's MIN corner should land. Omit together with dest_y when copying to a floor file to keep the same display spot."),
                    ("dest_y", "number", "Host Y where the window's MIN corner should land.")),
                "corners"));
            // role, x and y are named after the schema, and rotation defaults to 0 degrees.
            // Learned preset blocks are tried first and procedural geometry is the fallback, so
            // the same role can produce different geometry depending on what presets exist.
            a.Add(Def("place_component",
                "Place one furniture/fixture component by role (e.g. bed-double, sofa, wc, basin, shower, car) at a point. Resolves learned preset blocks first, procedural geometry as fallback.",
                Props(("role", "string", "Component role key."), ("x", "number", "Insertion X."), ("y", "number", "Insertion Y."),
                      ("rotation", "number", "Rotation in degrees; default 0.")),
                "role", "x", "y"));
            // All six coordinates are named after the schema. The two extension points set the
            // measured length, and loc_x, loc_y only place the dimension line. For example, points
            // (0,0) and (3000,0) with location (1500,-500) give a 3000 mm dimension drawn 500 mm
            // below the points.
            a.Add(Def("add_dimension",
                "Add one aligned dimension between two points, dimension line through the location point (A-DIMS, whole-mm).",
                Props(("x1", "number", "First extension point X."), ("y1", "number", "First extension point Y."),
                      ("x2", "number", "Second extension point X."), ("y2", "number", "Second extension point Y."),
                      ("loc_x", "number", "Dimension line location X."), ("loc_y", "number", "Dimension line location Y.")),
                "x1", "y1", "x2", "y2", "loc_x", "loc_y"));
            // The target point and text are named after the schema, and the landing point is
            // optional with an up-right offset default. Leaving out only land_y while giving
            // land_x is not described.
            a.Add(Def("add_tag",
                "Add a leader + text tag pointing at [x,y] (A-ANNO).",
                Props(("x", "number", "Point the tag arrow touches, X."), ("y", "number", "Point the tag arrow touches, Y."),
                      ("text", "string", "Tag text."), ("land_x", "number", "Leader landing X; default offset up-right."),
                      ("land_y", "number", "Leader landing Y.")),
                "x", "y", "text"));
            // Props() with no tuples gives an empty parameter set. The tool takes no arguments and
            // rebuilds every stored section and elevation at once instead of waiting for idle.
            a.Add(Def("update_views",
                "Force-rebuild every stored live section/elevation view now (they normally regenerate on idle).",
                Props()));
            // First of three calls that must run in order: this index, then read_lsp_region for a
            // region's exact text, then apply_lsp_edit. The text restricts the whole chain to
            // changes no other tool can express. Leaving out floor resolves to the active floor,
            // else the host.
            a.Add(Def("read_lsp_script",
                "LISP-EDITORIAL fallback, step 1 (use ONLY when no CC tool expresses the change): read the INDEX of a floor's canonical .lsp — every drawable object as an id-tagged region (block id, line range, label). " +
                "The script is a deterministic export of the model in an entmake dialect; regions are edited with apply_lsp_edit.",
                Props(("floor", "string", "Floor spec (ground / L1 / name); omit = active floor, else the host drawing."))));
            // The region can be found either by block_id or by the nearest editable blocks to a
            // host-mm point. The returned source is in file coordinates, so a host coordinate
            // equals a file coordinate plus the printed xref shift. The diff for the next step
            // must be taken from this text exactly.
            a.Add(Def("read_lsp_region",
                "LISP-EDITORIAL step 2: read the exact SOURCE of one script region — by block_id, or the editable blocks nearest [near_x,near_y] in host mm (e.g. the stair you just resolved). Emit your SEARCH/REPLACE diff against THIS text, verbatim. Coordinates inside are FILE coordinates (host = file + the xref shift printed in the result).",
                Props(("floor", "string", "Floor spec; omit = active floor / host."), ("block_id", "string", "Exact block id from read_lsp_script (optional)."),
                      ("near_x", "number", "Host X to find the nearest editable blocks (optional)."), ("near_y", "number", "Host Y."))));
            // block_id, diff and confirm are named after the schema. The diff string keeps its
            // SEARCH/REPLACE markers on separate lines through the embedded \n sequences, and the
            // SEARCH part must match the region's current text. Every entity in the region is
            // erased and recreated from the edited text after a .ccbak checkpoint. The call is
            // only meant to run after the user approved the shown diff.
            a.Add(Def("apply_lsp_edit",
                "LISP-EDITORIAL step 3 — MUTATING, gated: apply SEARCH/REPLACE diff block(s) to ONE region of a floor's canonical .lsp and reload it idempotently (every entity of that region is erased and recreated from the edited text; walls re-heal; a .ccbak checkpoint of the DWG is taken first). Region-scoped only — the SEARCH text must match the region's CURRENT source exactly. Diff format:\n<<<<<<< SEARCH\n(exact current lines)\n=======\n(new lines)\n>>>>>>> REPLACE\nCall ONLY after showing the user the diff and getting their explicit approval (confirm=true).",
                Props(("floor", "string", "Floor spec; omit = active floor / host."), ("block_id", "string", "The region to edit (from read_lsp_script/read_lsp_region)."),
                      ("diff", "string", "One or more SEARCH/REPLACE blocks against the region's current source."), ("confirm", "boolean", "Must be true, and only after the user approved the shown diff.")),
                "block_id", "diff", "confirm"));
            // options is one string split on '|' into 2-4 choices, for example "Yes|No", rather
            // than a JSON array. The text tells the caller to end the turn after asking, because
            // the user's click comes back as the next message.
            a.Add(Def("ask_user",
                "Ask the user ONE question with 2-4 short answer OPTIONS — rendered in the chat as clickable choice buttons (the free-text box stays available too). Use this INSTEAD of asking in prose whenever a decision is needed to proceed and the answers are enumerable (ambiguous target candidates, which room, yes/no, a size choice). " +
                "After the call, END your turn with one short sentence pointing at the question — the user's click arrives as their next message. Do not repeat the options in prose.",
                Props(("question", "string", "The complete question, ending with a question mark."),
                      ("options", "string", "2-4 short options separated by '|', e.g. \"Yes|No\" or \"Kitchen|Bed Room 2|Somewhere else\".")),
                "question", "options"));

            // folder and name are named after the schema, and the .dwg extension is optional. An
            // existing file is refused instead of overwritten, and the text points to
            // switch_drawing for opening it. The example path in the folder description is only
            // illustrative.
            a.Add(Def("create_drawing",
                "Create a WORK FILE on disk: make the folder if it does not exist, create a fresh .dwg inside it and SWITCH to it as the active drawing — use when the user wants the work in its own project file/folder instead of the current general drawing. Never overwrites: an existing file is refused (switch_drawing opens it instead). All further tools act on the new drawing.",
                Props(("folder", "string", "Absolute folder path — created if missing, e.g. C:\\Projects\\Example-House."),
                      ("name", "string", "The new drawing's file name, with or without .dwg.")),
                "folder", "name"));
            // A name fragment activates an already open tab, while a full .dwg path opens a new
            // tab. When nothing matches, the error lists the open tabs, so the caller can retry
            // with a better fragment.
            a.Add(Def("switch_drawing",
                "Switch the active drawing TAB: pass a fragment of an open tab's file name to activate it, or the full path of an existing .dwg to open it in a new tab. When nothing matches, the error lists the open tabs. All further tools act on the activated drawing.",
                Props(("name", "string", "Open-tab file-name fragment, or a full .dwg path to open.")),
                "name"));
            // No names follow the schema, so every field has a default: paper A1 landscape, and
            // scale auto-fit unless a denominator is given (100 means 1:100). The drawing must be
            // saved because the sheets xref it. Rerunning replaces only a sheet file this tool
            // generated earlier, and any other existing file is refused.
            a.Add(Def("export_sheets",
                "EXPORT/PUBLISH the drawing as a plot-ready SHEET SET: creates a NEW dwg beside the drawing containing a cover sheet (project title + sheet index), one titled plan sheet per floor (the plan XREF'd in through a locked viewport at a standard scale) and a schedules sheet (door/window/stair/room tables tallied from the real objects). Every title-block field (PROJECT, CLIENT, SCALE, DATE, DRAWN BY, SHEET NO) is an editable text placeholder — pass the values you know. Use when the user asks to 'export', 'make sheets', 'prepare for print/PDF' or similar. The drawing must be SAVED (the sheets reference it by xref). Re-running REPLACES a previous Drariza-generated sheet file; any other existing file is refused, never overwritten. The current drawing is NOT modified.",
                Props(("file", "string", "Output file name, with or without .dwg (default '<drawing>-sheets.dwg', created beside the drawing)."),
                      ("paper", "string", "Sheet size: A1 (default), A2 or A3 — landscape."),
                      ("scale", "number", "Plan scale denominator, e.g. 100 for 1:100 (default: auto-fit per sheet from the plan extents)."),
                      ("project", "string", "Project name for the title block (default: project manifest name, else the drawing name)."),
                      ("client", "string", "Client name for the title block (default: placeholder)."),
                      ("drawn_by", "string", "Author name/initials for the title block."))));

            // action is declared as a plain string, and its allowed values (list, accept, reject,
            // accept_all, fix) appear only in the text. label is needed for every action except
            // list and accept_all, yet only action is named after the schema. The fix fields apply
            // only when action=fix. Nothing changes the drawing until ingest_build.
            a.Add(Def("ingest_review",
                "Review the STAGED ingest candidates (the ghost overlay from ingest_image_plan / CCINGEST / CCTRACE / CCADOPT): list them, accept/reject one by its label, bulk-accept, or fix a candidate's width/name/type. Use action=list first — every candidate shows as label + description + confidence + notes. A MERGED LOOP note means a dividing wall is missing: reject that room, ingest_stage the missing wall and the corrected rooms, then build. Session-only — nothing touches the drawing until ingest_build.",
                Props(("action", "string", "list | accept | reject | accept_all | fix"),
                      ("label", "string", "Candidate label from the listing (W3, O7, R16, C2, F5) — required except for list / accept_all."),
                      ("width_mm", "number", "fix: new wall thickness / opening width / column size, REAL mm."),
                      ("name", "string", "fix: room name."),
                      ("room_type", "string", "fix: room type key (bedroom, kitchen, toilet …)."),
                      ("family", "string", "fix: opening family — door or window.")),
                "action"));
            // Only kind is named after the schema, since the rest depends on it. Walls and rooms
            // take points (at least two and three), and openings take the x, y centre. Width
            // defaults by wall role, or to 900 mm for an opening. Staged items enter as already
            // accepted but are still confirmed with the whole set.
            a.Add(Def("ingest_stage",
                "ADD a candidate the trace missed to the staged ingest session (it ghosts like the rest): a WALL (e.g. the dividing wall of a MERGED LOOP), a ROOM with explicit corners, or an OPENING. Coordinates in drawing units (host mm); widths in REAL mm. Staged as ACCEPTED with a note — the user still confirms the whole set before ingest_build.",
                PropsWithPoints("points", "Wall centerline or room boundary [[x,y],…] (wall ≥2 points, room ≥3).",
                    ("kind", "string", "wall | room | opening"), ("width_mm", "number", "Wall thickness or opening width, REAL mm (defaults: wall by role, opening 900)."),
                    ("role", "string", "Wall role: EXT-WALLS or INT-WALLS; default INT-WALLS."), ("name", "string", "Room name."),
                    ("room_type", "string", "Room type key (bedroom, kitchen …)."), ("family", "string", "Opening family: door (default) or window."),
                    ("type_key", "string", "Opening type key (e.g. 'opening' for a cased no-leaf gap, 'double-swing'); default: the family default."), ("x", "number", "Opening centre X (host mm)."),
                    ("y", "number", "Opening centre Y (host mm).")),
                "kind"));
            // Takes only confirm, named after the schema. It builds the accepted candidates from
            // ingest_image_plan, ingest_stage or generate_layout, in the order the text gives:
            // walls with heal, openings, rooms, columns, furniture, then a verify pass. The turn's
            // checkpoint is what undoes it.
            a.Add(Def("ingest_build",
                "MATERIALIZE the accepted ingest candidates as real CC objects (walls + heal, openings, rooms, columns, furniture, then a verify pass that re-reads the drawing) — the tool form of CCINGESTBUILD. Gated: call ONLY after showing the user what will be built and getting their explicit go-ahead in chat, then pass confirm=true. The turn's checkpoint covers the change (RESTORE undoes it).",
                Props(("confirm", "boolean", "Must be true, and only after the user approved building.")),
                "confirm"));
            // No names follow the schema. The scale comes from printed dimensions and written room
            // sizes (their median) when present. mm_per_px is the fallback, equal to a span's real
            // mm divided by its pixel length: 3000 mm over 600 px gives 5. With neither, the call
            // fails. Nothing is built, and the caller is told to report the listed conflict and
            // drafting notes.
            a.Add(Def("ingest_image_plan",
                "Interpret a floor-plan IMAGE and stage it as ingest candidates (Stage 23 pipeline): attaches the image as an underlay at (base_x, base_y), vectorizes it with AI vision, calibrates the scale, rescales the underlay to true millimetres and shows ghost candidates + a listing. Uses the image the user most recently ATTACHED IN CHAT unless 'path' names a file. The tool parses printed dimensions AND written room sizes (\"9'-4\\\" x 10'-6\\\"\") ITSELF and takes their MEDIAN as the scale, DRAFTS the wall runs the vision trace missed from the room boxes (deduped against the traced walls, flagged 'drafted' for review), then RESHAPES the wobbly hand-drawn geometry onto a rectilinear grid so the built spans equal the WRITTEN sizes (the written numbers win over the traced pixels) — so you do NOT need to convert feet yourself. Scale is MANDATORY: pass mm_per_px only when the user gave a known distance and the drawing has no printed dimensions or room sizes (real mm of a span ÷ its pixel length); otherwise the written numbers set it; with neither, the call fails — ask the user for a known distance. NOTHING is built: the user reviews with CCINGESTREVIEW and builds with CCINGESTBUILD — always tell them that, and surface any DIMENSION CONFLICT / DRAFTED / ROOM SIZE MISMATCH / IMAGE COVERAGE notes so they can fix a mislabelled dimension, a mis-sized room or an unconfirmed drafted wall before building.",
                Props(("path", "string", "Optional image file path; omit to use the image attached in chat."),
                      ("base_x", "number", "Underlay base point X (host mm); default 0."), ("base_y", "number", "Underlay base point Y (host mm); default 0."),
                      ("mm_per_px", "number", "Millimetres per image pixel — pass ONLY when the plan has no printed dimensions but the user gave a known distance. Omit when the drawing is dimensioned; the printed dimensions win."))));

            // Only bhk is named after the schema and must be 1..4, and other requests get an error
            // pointing to manual drawing. Leaving out both width_mm and depth_mm derives the
            // footprint. Toilets default to 1 for 1BHK, 2 for 2 or 3BHK and 3 for 4BHK.
            // replace=true discards unbuilt staged candidates. The result is staged only, and
            // ingest_build then builds it.
            a.Add(Def("generate_layout",
                "DESIGN a residential floor plan from a minimal brief with the deterministic layout engine (Stages 29-30) — USE THIS instead of drawing walls yourself whenever the user asks for a house/apartment/BHK design. It synthesizes the room program, solves a zoned layout (living+balcony fronting, dining hub distributing through a COMPACT corridor stub — never a space-wasting band — master + bedrooms at full depth, toilets stacked back-to-back, corner-hinged doors, windows), FURNISHES every room (beds, wardrobes, sofa, dining set, kitchen counter run, WC fixtures, a foyer shoe-rack/showcase at the entrance) and STAGES it all as ghost candidates — NOTHING is built. Then: show the user the listing, adjust via ingest_review/ingest_stage (reject unwanted furniture pieces), and only after their explicit go-ahead call ingest_build confirm=true (rooms are staged too — detect_rooms is NOT needed). After building, run critique_plan. Residential 1-4 BHK only; anything else gets a teaching error routing to the manual draw_wall flow.",
                Props(("bhk", "number", "Bedroom count including the master, 1..4 ('3BHK' = 3)."),
                      ("width_mm", "number", "Overall envelope width, mm. Omit BOTH width and depth to derive a fitting footprint from the program."),
                      ("depth_mm", "number", "Overall envelope depth, mm (the fronting edge is a width edge)."),
                      ("toilets", "number", "Total toilets (default 1BHK:1, 2/3BHK:2, 4BHK:3 — common + en-suites)."),
                      ("extras", "string", "Comma list: balcony, no-balcony, study, utility. Balcony and utility come standard for 2BHK+ ('no-balcony' opts out)."),
                      ("entrance", "string", "Envelope edge the plan FRONTS (balcony/living face): S (default) | N | E | W. With a balcony the entrance door lands on the adjacent side wall by the foyer."),
                      ("base_x", "number", "Layout origin X (host mm); default 0."), ("base_y", "number", "Layout origin Y (host mm); default 0."),
                      ("replace", "boolean", "true = discard an open staging session's unbuilt candidates and stage this layout instead.")),
                "bhk"));
            // Analysis only. The text asks for this after building or editing a design and says
            // every FAIL finding should be fixed before the result is presented. Leaving out floor
            // critiques every floor, or the host plan when there are no floor files.
            a.Add(Def("critique_plan",
                "SCORE the design quality of the plan as built (Stage 29): grid-itis (rooms of different programs at near-identical sizes), stretched proportions, habitable rooms without daylight, scattered plumbing, bedrooms opening straight off the living, plus the full circulation/adjacency/clearance roll-up — every finding carries the measured value and the fixing call. ANALYSIS ONLY (fail points ghost-highlighted). Run it after building or editing a design and FIX every FAIL finding before presenting the result.",
                Props(("floor", "string", "Floor to critique (name/index/file as read_drawing takes); omit to critique every floor (or the host plan)."))));
            // The array now holds every entry above in source order. It is not cached, so each
            // call to Definitions repeats all the Def calls.
            return a;
        }
    }
}
