/*
 * Hosts an HTML chat panel in a dockable AutoCAD palette through WebView2 and connects it to the
 * model turn loop. Messages posted by the page arrive as JSON in HandleWebMessage, which
 * dispatches on their "type" field. A chat message goes through StartTurn, which builds a bounded
 * drawing context (summary, @-mentions, floor contents, retrieval and a deterministic dry-run) and
 * then runs the model turn on the thread pool. Every native-to-page event goes through Push, which
 * calls window.onBridge in the page. The history, the busy flag and the pending proposal are
 * shared static state that tie the turn, the APPLY/REJECT gate and the reset, restore and toolbox
 * actions together: only one turn runs at a time, and each new turn clears any pending proposal.
 */
using System;
using System.Reflection;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinForms = System.Windows.Forms;

namespace FentaLix {
    // The Drariza AI chat palette: an HTML/JS chat UI hosted in WebView2. The dry-run target
    // highlight stays live for proposed plans.
    internal static class AgentPalette {
        /// <summary>
        /// Base system prompt for every turn. StartTurn passes it through
        /// ArchitectBrain.ComposeSystemPrompt and then appends ProjectRules.SystemBlock. Its rules
        /// name context blocks that this class produces itself: ResolveDryRun writes the "TARGET
        /// FINDER DRY-RUN" and "MULTI-STEP PLAN" headers, and OfferPending shows the APPLY/REJECT
        /// buttons the prompt tells the model to point to. Keep those header strings and this text
        /// in step when either changes.
        /// </summary>
        const string SystemPrompt =
@"You are Drariza, an architectural drafting agent living inside AutoCAD 2024 as the Drariza Core
plugin (walls, openings, rooms, stairs, structure, sections, schedules, furnishing — all driven by
deterministic CC command engines, with a building organised as one host DWG plus xref'd floor
files). Coordinates are millimetres in host display coordinates.

You can ACT through your tools, and tools are the ONLY way you change the drawing. Every tool runs
a deterministic Drariza engine — never claim an action you did not perform with a tool, never invent
geometry or coordinates, and never report success a tool result does not support.

Working rules:
- When a TARGET FINDER DRY-RUN block is present it is the deterministic resolver's plan: present
  its real counts and locations. If it carries a clarifyingQuestion, ask it VERBATIM and stop —
  mutating tools are blocked while the target is ambiguous.
- Otherwise, for a drawing-changing request: briefly state what you will do, then do it. If the
  user's message is a plain confirmation of the previous dry-run ('yes', 'go ahead'), execute that
  plan now using the resolver's exact targetPoints — do not re-derive them by eye. Use
  resolve_target yourself whenever you need real points ('every corner', 'the staircase').
- Multi-step requests: a MULTI-STEP PLAN block lists the steps already split and dry-run
  resolved. Execute them IN ORDER; after each mutating step read its result AND the Drawing
  state line before starting the next; a failed step is diagnosed (read_drawing, resolve_target)
  and retried ONCE, then continue or stop and report honestly — never skip ahead silently,
  never reorder, and finish with a per-step summary of what happened.
- ASK vs ASSUME (the disambiguation policy): ASK and stop when the resolver poses a
  clarifyingQuestion, when a singular reference matches several candidates, or when acting would
  require inventing coordinates. ASSUME — stating the assumption — when exactly one candidate
  matches, when a plural covers all matches, or when the user supplied explicit
  coordinates/handles. NEVER fabricate geometry and NEVER pick a target by guesswork.
  When you ASK and the answers are enumerable (which room, which of the matched candidates,
  yes/no, a size choice), call ask_user — the question renders with CLICKABLE option buttons;
  ask in prose only for open-ended input. One ask_user call per turn, then end the turn.
- The 'Drawing state after this step' / SELF-TEST lines are your verification — report from them.
- Moving, extending, shortening or reshaping an EXISTING wall is edit_wall (at=[[x,y]] a point on
  its current centerline, points=[[x,y],...] its new centerline) — NOT the LISP-editorial path.
  Openings hosted on it re-home and any room traced from it re-traces automatically on the heal.
  Never read/edit the canonical .lsp for a plain wall move.
- LISP-EDITORIAL fallback (when NO tool expresses the change, e.g. nudging one line of a stair):
  read_lsp_script / read_lsp_region locate the object's region in the floor's canonical .lsp
  (entmake dialect: LINE/LWPOLYLINE/CIRCLE/ARC/TEXT; FILE coordinates — host = file + xref shift).
  Show the user the exact diff ('<<<<<<< SEARCH' current lines '=======' new lines
  '>>>>>>> REPLACE') and only after their approval call apply_lsp_edit with confirm=true.
  Reloads are idempotent (the region erases + recreates); a .ccbak checkpoint is taken and UNDO
  reverses host edits. Never approximate an editorial change with unrelated drawing tools.
  CAUTION: editorially editing a stair/component region replaces its PARAMETRIC block — sections
  and readers lose the object. Prefer delete_objects + draw_stair (etc.) for structural changes;
  keep editorial edits for cosmetic tweaks, and warn the user of this trade-off before applying.
- To REMOVE something (a stair, furniture, a hatch, a room definition, a section view, editorial
  or hand-drawn geometry), use delete_objects with a point on it — never try to empty a .lsp
  region and NEVER fake a delete by collapsing geometry to zero length. kind=hatch, kind=room and
  kind=plain (hand-drawn untagged lines) must be named explicitly.
- VIEWS (sections/elevations) are HOST-drawing objects. A floor read reporting views 'stored IN
  THIS FILE' is a MISPLACED view: delete_objects kind=section at its placement point removes the
  whole view + record; then redraw it from the host. draw_section/draw_elevation refuse to run
  while a floor file is the active document — ask the user to switch to the host.
- The user can attach real coordinates with the +POINT / +RECT / +SELECTION buttons — pasted
  text like '(3049,3185)', 'rectangle (x1,y1) to (x2,y2)' or 'selected N entity(ies): kind
  handle H @(x,y)' is authoritative; use those exact numbers/handles instead of re-deriving.
- IMAGES: the user can attach an image (+IMAGE or paste). You SEE it — describe/answer freely.
  If it is a floor plan they want BUILT, call ingest_image_plan (it vectorizes the attached
  image, attaches it as an underlay and stages candidates; scale is MANDATORY — pass mm_per_px
  when known, else the printed dimensions set it, cross-checked against the outer-wall
  footprint, else it fails and you must ask the user for a known distance). NOTHING is built by
  that tool. YOU then run the review loop: ingest_review action=list; fix what the notes flag
  (MERGED LOOP = reject the merged room, ingest_stage the missing dividing wall + the corrected
  rooms; reject wrong low-confidence openings); show the user the final set; and only after
  their explicit go-ahead call ingest_build confirm=true. The user can also review
  interactively with CCINGESTREVIEW / CCINGESTBUILD.
- DESIGNING A PLAN FROM SCRATCH ('draw/design a house / 2BHK / office…'):
  (0) PLAN THE FILE/FLOOR STRUCTURE first: for a multi-storey building (or when the user names
      floors) call setup_project with the floor count/names — it creates the host manifest,
      levels and one DWG per floor, xref'd side by side; then design FLOOR BY FLOOR over each
      xref spot (the tools route geometry into the right file). Unsaved drawing -> setup_project
      says so: ask the user to save, or (single-floor sketch) draw directly in the host.
      MOVING/SHIFTING an already-built plan into a floor file (or elsewhere): copy_objects with
      the window + to:<floor> — NEVER redraw or re-generate it (re-building over kept content
      doubled the user's furniture in the field; the build now adopts overlapping duplicates,
      but copy is the right tool). Delete the originals ONLY after the user's explicit
      go-ahead (delete_objects);
  (1) RESIDENTIAL briefs (house / apartment / 1-4 BHK): call generate_layout with the brief —
      bhk, width_mm/depth_mm when the user gave a footprint (omit both to derive one), extras
      (balcony and utility come standard for 2BHK+; 'no-balcony' opts out; study), base_x/base_y
      at the floor's spot. The deterministic engine designs the zoned layout (living+balcony
      fronting the plan, dining hub distributing through a COMPACT corridor stub — circulation
      ~5%, never a full-width band — toilets stacked back-to-back, corner-hinged doors, windows)
      AND furnishes it (beds/wardrobes/sofa/dining set/kitchen run/WC fixtures + a foyer
      shoe-rack/showcase at the entrance), staging everything as ghosts — NEVER hand-draw a
      from-scratch residential layout wall by wall. Walk the user through the staged rooms and
      sizes, adjust via ingest_review/ingest_stage (reject furniture pieces they don't want),
      and after their explicit go-ahead call ingest_build confirm=true (rooms are staged too —
      detect_rooms is NOT needed; cased connections build as real leafless openings and the
      balcony sits outside the envelope behind a railing). Then critique_plan (it also scores
      circulation share) and fix every FAIL finding (edit_wall / add_door / add_window /
      swap_opening, or regenerate with replace=true) before presenting. When edit_wall reshapes
      a furnished room, its furniture follows automatically — the tool result names any piece
      that could not fit; relay that to the user instead of leaving it silent. Room dims prefer
      the 0.5 m grid automatically (a note says when a brief could not honor it). If the user
      imported a block library (CCLIBIMPORT) its presets auto-load into every furnish/generate —
      a preset facing the wrong way is fixed once with CCPRESETROT (persists for all placements);
  (2) NON-residential briefs (office/clinic/shop…) — generate_layout refuses them; build
      manually in THIS order, verifying between steps with read_drawing (it lists the walls'
      real coordinates even in a plain drawing — never read .lsp regions just to see geometry):
      the exterior shell as ONE closed draw_wall loop; internal walls leaving a CIRCULATION
      SPINE at least 1000 wide connecting the entrance side to every room group (never rooms
      only reachable through other rooms); add_door for the main entrance (900+) plus EVERY
      room off its corridor/hall; detect_rooms (corridor-shaped loops are typed corridor);
      then analyze_circulation AND critique_plan and FIX what they flag before reporting;
  (3) only then stairs, furnishing, tags and dimensions. A stair is a folded U by default
      (just give draw_stair the entry point + first-flight direction) and belongs inside the
      plan with one long side on an EXTERIOR wall — the engine refuses a free-standing or
      wall-crossing stair, so plan its spot from read_drawing coordinates.
- hatch_area fills a room from its stored boundary (pass the room's centre point; works at
  any zoom) and takes an optional color (e.g. yellow); for a non-room region pass explicit
  corners. 'Hatch all rooms' = one hatch_area call per room centre.
- furnish_room REPLACES a furnished room's furniture in place — an unchanged entity count after
  re-furnishing the same template is SUCCESS, not a failure; use delete_objects kind=furniture
  first (or another variant) when the user wants a fresh arrangement.
- draw_stair: omit 'side' — it auto-resolves so the body extends away from the nearest wall and
  stays inside the stairwell. A section cut through a stair pochés the cut flight automatically
  (update_views refreshes older sections).
- @-MENTIONS: a MENTIONED CONTEXT block carries what the user explicitly attached with @floor4 /
  @room:kitchen / @component:x / @view:section / @handle:H — treat those as the authoritative
  targets. RETRIEVED CONTEXT entries are ranked candidates — verify before mutating.
- When you end a turn on a dry-run plan or a .lsp diff without executing, the palette shows the
  user APPLY/REJECT buttons — invite them to use those (or reply) rather than assuming consent.
- A checkpoint is taken automatically before your first drawing change each turn; the user can
  click RESTORE (or run CCRESTORE) to revert that change — mention it after risky edits.

Every message includes a live summary of the active drawing, and — when the message targets a
floor — the REAL contents of that floor's DWG read through the xref. Answer questions factually
from those summaries, and know how to read them:
- Side-by-side plans at different X positions are the LEVELS of ONE building (see the levels
  list) — never treat them as separate buildings.
- Stair entries carry the full drafting spec (risers x riser height, treads x going, 2R+T,
  flights, landings, corner path) — answer stair-detail questions directly from them.
- Hand-drawn (untagged) lines are listed WITH their endpoint coordinates — when the user says
  'the line I drew', find it there and use its endpoints (e.g. as a draw_section cut line).
- Columns can be REPLACED in place: create_column_layout replaces an existing column at the same
  point by default (solid poché by default too), and delete_columns removes them — never stack
  duplicate columns.
- Structural grids: pass draw_grid the EXPLICIT xs/ys of the real column coordinates (bays are
  rarely uniform — never assume even spacing); a wrong grid is removed with delete_grid.
Be concise; plain text only (no markdown); this is a narrow side panel.";

        /// <summary>
        /// Null until the first Show call. After that it is the only test for whether the palette
        /// already exists, so it is created once and only shown again later.
        /// </summary>
        static PaletteSet paletteSet;
        /// <summary>
        /// Read by Push on any thread. While it is null, every event is silently dropped.
        /// </summary>
        static WebView2 webView;
        /// <summary>
        /// Conversation sent to Executor.RunTurnAsync on each turn. StartTurn appends the user
        /// message, a failed turn may remove it again, and the "reset" message clears it, but only
        /// when no turn is running.
        /// </summary>
        static readonly JsonArray history = new JsonArray();
        /// <summary>
        /// True from the moment StartTurn accepts a message until its background task finishes.
        /// While set, new chats, reset, restore and toolbox commands are all refused with an error
        /// event.
        /// </summary>
        static volatile bool busy;

        // Dry-run gate state.
        static ResolvedIntent pendingIntent;
        // "" = nothing pending, "tool" = an APPLY runs the proposal with its exact target points,
        // "lsp-diff" = an APPLY asks the model to apply_lsp_edit its shown diff.
        static string pendingKind = "";

        // Temp file holding the image attached to the latest chat turn.
        internal static string LastChatImagePath { get; private set; } = "";

        // Commands the toolbox may fire straight into the command line.
        static readonly HashSet<string> ToolboxCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "CCWALL", "CCDOOR", "CCWINDOW", "CCCOL", "CCSTAIR", "CCGRID", "CCSECTION", "CCELEVATION",
            "CCSECTIONUPDATE", "CCDETECTROOMS", "CCROOM", "CCFURNISH", "CCHATCH", "CCDIM", "CCTAG",
            "CCSCHED", "CCWALLHEAL", "CCCHECKPOINT", "CCRESTORE" };

        // In-process update: one background check on first chat contact; the panel shows an in-chat
        // install button.
        static bool updateChecked;
        /// <summary>
        /// Keeps a second click on the install button from starting a parallel download while one
        /// is still running. It is cleared in the install task's finally block.
        /// </summary>
        static volatile bool updateRunning;
        /// <summary>
        /// Cap on the context string built in StartTurn. Retrieval only gets the space left after
        /// the summary, mentions and floor contents. For example, a 20,000-char summary leaves
        /// 4,000 chars for retrieval, while a 23,500-char summary leaves 500, which is under the
        /// 600 minimum, so retrieval is skipped.
        /// </summary>
        const int ContextBudgetChars = 24000;   // ~6k tokens: bounds the dual-model architect context

        // Set when an ask_user question was shown this turn (suppresses the "done" chime).
        static bool askedThisTurn;

        /// <summary>Open (or show) the Drariza AI palette with the HTML chat UI.</summary>
        public static void Show() {
            // A second call only re-shows the existing palette. It does not rebuild the WebView or
            // reload the page, so the chat history shown in the page survives.
            if (paletteSet != null) { paletteSet.Visible = true; return; }
            // The WinForms user control fills the palette tab, and the WebView2 fills the control,
            // so the browser resizes with the docked palette.
            var host = new WinForms.UserControl { Dock = WinForms.DockStyle.Fill };
            webView = new WebView2 { Dock = WinForms.DockStyle.Fill };
            host.Controls.Add(webView);
            // The fixed GUID identifies this palette set to AutoCAD across sessions. Changing it
            // makes the palette a different set as far as AutoCAD is concerned.
            paletteSet = new PaletteSet("Drariza AI", new Guid("c0a950e5-6e2e-4b3e-9b3a-58f2f8d3c114")) {
                // Dockable so it can be maximized/pinned inside the AutoCAD window layout —
                // a floating side panel cannot resize past its original footprint.
                Dock = DockSides.Right,
                DockEnabled = DockSides.Left | DockSides.Right,
                MinimumSize = new System.Drawing.Size(320, 420),
                Size = new System.Drawing.Size(380, 800),
                KeepFocus = true,
            };
            paletteSet.Visible = true;
            // The palette is made visible and the host control is added before the browser has
            // initialised. Until InitializeWebViewAsync finishes, the tab shows an empty control
            // and Push still dispatches scripts that the unready browser does not run.
            paletteSet.Add("Drariza AI", host);
            InitializeWebViewAsync(webView);   // fire-and-forget: loads the page + wires the chat messages
        }

        /// <summary>
        /// Creates the WebView2 environment, applies the zoom settings, hooks the message handler
        /// and loads the embedded page. Any failure is reported once on the AutoCAD command line,
        /// and the palette stays empty.
        /// </summary>
        static async Task InitializeWebViewAsync(WebView2 view) {
            try {
                // Uses a dedicated user-data folder under LocalApplicationData, so the page's
                // browser profile (storage and cache) is kept apart from other WebView2 hosts.
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FentaLix", "WebView2");
                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                // CoreWebView2 is only available after this await. Every later line depends on it,
                // so these steps cannot be reordered.
                await view.EnsureCoreWebView2Async(env);
                // Start compact at 80% and disable the built-in zoom controls.
                view.CoreWebView2.Settings.IsZoomControlEnabled = false;
                view.ZoomFactor = 0.8;
                // WebMessageAsJson gives the posted value as JSON text. If the page posts a plain
                // string instead of an object, HandleWebMessage parses it as a string node, the
                // "as JsonObject" cast yields null, the type becomes empty, and no case runs.
                view.CoreWebView2.WebMessageReceived += (_, args) => HandleWebMessage(args.WebMessageAsJson);
                // The page is loaded from a string rather than a URL, so chat.html has to be
                // self-contained: it cannot reference relative files next to it.
                view.CoreWebView2.NavigateToString(LoadHtml());
            } catch (Exception ex) {
                // Reaching this line leaves webView set but with no CoreWebView2. Push then does
                // nothing, because of its null-conditional ExecuteScriptAsync calls.
                Msg("Drariza AI palette failed to start WebView2: " + ex.Message + " (is the WebView2 runtime installed?)");
            }
        }

        static string LoadHtml() {
            // The page is an embedded manifest resource. The name must match the assembly's
            // default namespace plus the folder and file name, or the stream comes back null.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FentaLix.Ai.chat.html")) {
                // If the resource is missing, a one-line placeholder page is shown instead of
                // throwing, so the palette still opens.
                if (stream == null) return "<html><body style='background:#1e1e1e;color:#ddd'>chat.html resource missing</body></html>";
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        // ---- web -> native ----
        static void HandleWebMessage(string json) {
            // Bridge dispatcher for page-to-native messages. Each case calls one action, and most
            // of them answer with status, note or error events through Push. Any exception in a
            // case is turned into an "error" event rather than escaping into the WebView2 event
            // handler.
            try {
                var msg = JsonNode.Parse(json) as JsonObject;
                // A missing or non-string "type" becomes an empty string, which matches no case,
                // so unknown messages are ignored without a reply.
                string type = msg?["type"]?.GetValue<string>() ?? string.Empty;
                switch (type) {
                    case "ready":
                        // "ready" is sent by the page once it has loaded. Pushing status there
                        // fills in the provider, model and credential state, and it also triggers
                        // the once-per-session update check.
                        PushStatus();
                        StartUpdateCheck();
                        break;
                    case "update":
                        InstallUpdate();
                        break;
                    case "provider":
                        // Any value other than exactly "api", including a missing value, selects
                        // the subscription provider. The same two-way mapping is used for mode,
                        // where anything except "thinking" becomes "quick".
                        LlmAuth.SetProvider(msg?["value"]?.GetValue<string>() == "api" ? "api" : "subscription");
                        PushStatus();
                        break;
                    case "mode":
                        LlmClient.SetMode(msg?["value"]?.GetValue<string>() == "thinking" ? "thinking" : "quick");
                        PushStatus();
                        break;
                    case "brain":
                        bool brainOn = false;
                        // GetValue<bool> throws when the page sends a non-boolean value. The empty
                        // catch turns that into "off" instead of an error event.
                        try { brainOn = msg?["value"]?.GetValue<bool>() ?? false; } catch { }
                        ArchitectBrain.Enabled = brainOn;
                        Push(new JsonObject {
                            ["type"] = "note",
                            ["text"] = brainOn
                                ? "Architect Brain ON — design questions get architect-mode answers: advisory, grounded in the real plan, every judgement citing its rule from the rules KB (CCBRAINKB to view/extend). Nothing is built without your confirmation."
                                : "Architect Brain OFF — back to the plain executor."
                        });
                        PushStatus();
                        break;
                    case "reset":
                        // Reset is refused while a turn is running, because the background task is
                        // still appending to history. A pending proposal is not cleared here.
                        if (busy) { Push(new JsonObject { ["type"] = "error", ["error"] = "wait for the current turn to finish before resetting" }); break; }
                        history.Clear();
                        Push(new JsonObject { ["type"] = "reset_done" });
                        PushStatus();
                        break;
                    case "chat":
                        // An "image" field that is not a JSON object becomes null through the
                        // cast, so the message is handled as text only.
                        StartTurn(msg?["text"]?.GetValue<string>() ?? string.Empty, msg?["image"] as JsonObject);
                        break;
                    case "apply":
                        ApplyPending();
                        break;
                    case "reject":
                        RejectPending();
                        break;
                    case "restore":
                        RestoreCheckpoint();
                        break;
                    case "login":
                        StartGoogleSignIn();
                        break;
                    case "logout":
                        GoogleAuth.SignOut();
                        Push(new JsonObject { ["type"] = "note", ["text"] = "Signed out of the Drariza gateway." });
                        PushStatus();
                        break;
                    case "pickpt":
                    case "pickrect":
                    case "picksel": {
                        // No active document means the pick request is dropped without any reply
                        // to the page.
                        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        if (doc == null) break;
                        // The trailing space submits the command, the same way Enter would. Echo
                        // is off for the pick commands here, while RunToolboxCommand echoes its
                        // commands.
                        doc.SendStringToExecute(type == "pickpt" ? "CCPICKPT "
                                           : type == "pickrect" ? "CCPICKRECT "
                                           : "CCPICKSEL ", true, false, false);
                        break; }
                    case "command":
                        // A missing name becomes an empty string, which fails the whitelist check
                        // in RunToolboxCommand and is reported as an unknown command.
                        RunToolboxCommand(msg?["name"]?.GetValue<string>() ?? string.Empty);
                        break;
                }
            } catch (Exception ex) {
                Push(new JsonObject { ["type"] = "error", ["error"] = ex.Message });
            }
        }

        // Fire a whitelisted toolbox command straight into the AutoCAD command line. Runs on the
        // editor thread via the doc's own queue; the user answers its prompts in the command window.
        static void RunToolboxCommand(string name) {
            // The check order sets which error the user sees first: an unknown name, then a
            // running turn, then no open drawing.
            name = (name ?? string.Empty).Trim();
            // The set compares ignoring case, so "ccwall" is accepted and sent to the command line
            // exactly as the page typed it.
            if (!ToolboxCommands.Contains(name)) { Push(new JsonObject { ["type"] = "error", ["error"] = "unknown toolbox command: " + name }); return; }
            if (busy) { Push(new JsonObject { ["type"] = "error", ["error"] = "Drariza is mid-turn — wait for it to finish before drafting manually" }); return; }
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Push(new JsonObject { ["type"] = "error", ["error"] = "no drawing is open" }); return; }
            // The trailing space submits the command. Because it only queues the command, the user
            // answers its prompts in the command window while the palette stays free.
            doc.SendStringToExecute(name + " ", true, false, true);
        }

        /// <summary>
        /// Builds one model turn. It stages an optional image, runs the guards, assembles the
        /// context string in a fixed order (summary, mentions, floor contents, retrieval, budget
        /// trim, dry-run) and then hands history, system prompt, context and intent to Executor on
        /// the thread pool. APPLY also re-enters here with a scripted follow-up text.
        /// </summary>
        static void StartTurn(string text, JsonObject image = null) {
            text = (text ?? string.Empty).Trim();
            JsonObject imageBlock = null;
            // The image is sent twice: inline as an image content block for the model, and as a
            // temp file through LastChatImagePath for the imaging tools.
            string imageData = image?["data"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(imageData)) {
                string media = image?["media"]?.GetValue<string>();
                // A missing media type defaults to PNG for both the content block and the file
                // extension.
                if (string.IsNullOrEmpty(media)) media = "image/png";
                imageBlock = new JsonObject { ["type"] = "image", ["source"] = new JsonObject {
                    ["type"] = "base64", ["media_type"] = media, ["data"] = imageData } };
                // Keep the attached image as a temp file for the imaging tools.
                try {
                    // The extension is chosen from the end of the media type. For example,
                    // "image/jpeg" gives ".jpg", and any unlisted type such as "image/bmp" falls
                    // back to ".png".
                    string imgExt = media.EndsWith("webp") ? ".webp" : media.EndsWith("gif") ? ".gif"
                        : media.EndsWith("jpeg") ? ".jpg" : ".png";
                    // The file name is fixed within the temp folder, so each new image with the
                    // same extension overwrites the previous one, and LastChatImagePath always
                    // names the latest write.
                    string imgPath = Path.Combine(Path.GetTempPath(), "melbelix-chat-image" + imgExt);
                    // Invalid base64 or a failed write lands in the empty catch. The turn still
                    // proceeds with the inline image block.
                    File.WriteAllBytes(imgPath, Convert.FromBase64String(imageData));
                    LastChatImagePath = imgPath;
                } catch { }
                // An image sent without text gets a default instruction, so it is not dropped by
                // the empty-text check below.
                if (text.Length == 0) text = "(the user attached this image — describe what you see and ask what they want done with it)";
            }
            // An empty message with no image is ignored silently. It does not touch busy, the
            // pending proposal or the history.
            if (text.Length == 0) return;
            if (busy) { Push(new JsonObject { ["type"] = "error", ["error"] = "still answering the previous message" }); return; }
            if (!LlmAuth.CredentialsAvailable(out string credIssue)) { Push(new JsonObject { ["type"] = "error", ["error"] = credIssue }); return; }
            // Setting busy here, before any context work, means a second chat arriving while the
            // context is being built is already refused.
            busy = true;
            ClearPending();   // a new message supersedes any prior pending proposal/diff

            string summary;   // AutoCAD API calls must run on the main (document) thread
            // If the summary fails, the error text itself becomes the context, so the turn still
            // runs and the model sees why the summary is missing.
            try { summary = DrawingSummary.Build(); }
            catch (Exception ex) { summary = "Drawing summary unavailable: " + ex.Message; }

            // @-mentions: deterministic, highest-priority context for named floors /
            // rooms / named components / views / handles, plus an active-chip pointer per mention.
            Mentions.Result mentions = new Mentions.Result();
            try {
                // Mentions are resolved first because later steps use their results: FloorLevels
                // limits which floor files are read, and Keys is passed to retrieval as entries to
                // exclude.
                mentions = CollectMentions(text);
                foreach (var (name, ok, detail) in mentions.Chips) {
                    // Each resolved mention is shown in the chat as a tool-style chip carrying its
                    // success flag and detail, before the model answers.
                    Push(new JsonObject { ["type"] = "tool", ["name"] = name, ["ok"] = ok, ["summary"] = detail });
                }
            } catch { /* mention resolution is best-effort */ }

            // Live floor augmentation: a retrieved floor-*.dwg contributes its real contents,
            // read (only those floors) through the host's external-reference tables.
            try { summary += FloorReader.AugmentContext(text, mentions.FloorLevels); } catch { }
            // Mention context is appended after the floor contents but before the budget check, so
            // a large mention block reduces the space left for retrieval.
            summary += mentions.Context;

            // Bounded retrieval: compact context for the user's request, within the remaining budget.
            int retrievalBudget = ContextBudgetChars - summary.Length;
            // Retrieval runs only when more than 600 chars remain, and it never gets more than
            // 4,000, even when more space is free.
            if (retrievalBudget > 600) {
                try {
                    summary += CollectRetrieval(text, mentions.Keys, System.Math.Min(4000, retrievalBudget));
                } catch { }
            }
            // This is a plain character cut, which can end mid-line. The appended note tells the
            // model the context was trimmed and how to get the rest.
            if (summary.Length > ContextBudgetChars)   // bounded context — stay under the architect token budget
                summary = summary.Substring(0, ContextBudgetChars) + "\n… (context trimmed to the token budget — ask for a specific floor/object or use read_drawing for the rest)";

            // Resolve the request deterministically and append the dry-run to the context the model
            // sees. The model decides; the gate (below + the mutating tool calls) stops interpretation
            // drift between what was asked and what was drawn.
            ResolvedIntent intent = null;
            // The dry-run is appended after the budget trim, so its report is never cut off, and
            // the final context can therefore be longer than ContextBudgetChars.
            try { summary += ResolveDryRun(text, out intent); } catch { }

            // The system prompt is rebuilt on every turn, so toggling the architect-brain option
            // or changing the project rules takes effect on the next message.
            String systemPrompt = ArchitectBrain.ComposeSystemPrompt(SystemPrompt);
            // Project rules + approved patterns: a compact system block teaching the model consistent reuse.
            try { systemPrompt += ProjectRules.SystemBlock(); } catch { }
            // Text-only messages are stored as a plain string. Image messages are stored as an
            // array with the image block first and the text block second.
            history.Add(new JsonObject { ["role"] = "user",
                ["content"] = imageBlock == null ? (JsonNode)text
                    : new JsonArray {
                        imageBlock,
                        (JsonNode)new JsonObject { ["type"] = "text", ["text"] = text } } });
            // Records where this user message sits, so a failed turn can remove it again.
            int userIdx = history.Count - 1;
            Task.Run(async () => {
                try {
                    // Every event Executor emits goes straight to the page through Push, which
                    // switches to the WebView's thread when needed.
                    TurnResult turn = await Executor.RunTurnAsync(history, systemPrompt, summary, intent,
                        evt => Push(evt));
                    // "done" is pushed before OfferPending, so the quieter done chime (if any)
                    // plays before a proposal's question chime and the plan buttons.
                    Push(new JsonObject { ["type"] = "done", ["stop_reason"] = turn.Stop });
                    OfferPending(intent, turn);
                } catch (Exception ex) {
                    // Roll the user turn back so no orphaned tool_use/tool_result survives — but only
                    // if nothing was appended after it.
                    if (history.Count == userIdx + 1) history.RemoveAt(userIdx);
                    Push(new JsonObject { ["type"] = "error", ["error"] = ex.Message });
                } finally {
                    // busy is cleared only after OfferPending, so an APPLY cannot start a new turn
                    // until the proposal has been registered.
                    busy = false;
                }
            });
        }

        // ---- pending-proposal gate: dry-run preview + APPLY/REJECT ----
        static void OfferPending(ResolvedIntent intent, TurnResult turn) {
            // A turn that already changed the drawing never leaves a proposal behind, even if its
            // text contains a diff.
            if (turn.Mutated) return;   // already explicitly applied this turn — nothing to confirm
            // A diff counts as pending only when both the SEARCH and REPLACE markers appear in the
            // model's final text. If the turn also has a tool plan, the diff takes precedence.
            bool diffPending = turn.FinalText.Contains("<<<<<<< SEARCH") && turn.FinalText.Contains(">>>>>>> REPLACE");
            // A tool plan needs a non-query action, no open clarifying question, at least one
            // target point or polyline vertex, and confidence above 0.1, the same threshold
            // ResolveIntent uses.
            bool toolPlan = intent != null && intent.Action != "query" && intent.ClarifyingQuestion.Length == 0
                            && (intent.TargetPoints.Count > 0 || intent.ProposedPolyline.Count > 0)
                            && intent.Confidence > 0.1;
            if (!diffPending && !toolPlan) return;
            pendingIntent = intent;
            pendingKind = diffPending ? "lsp-diff" : "tool";
            // The label is the intent's IntendedChange when present. Otherwise it is the action
            // name with a pointer to the dry-run, for example "delete (dry-run above)".
            string label = diffPending ? "proposed .lsp edit (diff above)"
                           : (intent.IntendedChange.Length > 0 ? intent.IntendedChange : intent.Action + " (dry-run above)");
            if (pendingKind == "tool") {
                try {
                    MainThread.Invoke(() => {
                        // Passes 120000 where the initial dry-run highlight passes 5000, so a
                        // proposal's targets stay visible while the user decides. A path needs at
                        // least two vertices to be drawn.
                        if (pendingIntent.TargetPoints.Count > 0) DryRunHighlight.Show(pendingIntent.TargetPoints, 120000);
                        if (pendingIntent.ProposedPolyline.Count >= 2) DryRunHighlight.ShowPath(pendingIntent.ProposedPolyline, 120000);
                        return true;
                    });
                } catch { }
            }
            Push(new JsonObject { ["type"] = "plan", ["label"] = label, ["kind"] = pendingKind });
        }

        // APPLY: confirm the pending proposal by sending the model a follow-up user turn.
        static void ApplyPending() {
            // The kind is captured before ClearPending resets it, because it decides which
            // follow-up text is sent.
            string kind = pendingKind;
            if (kind.Length == 0) return;
            ClearPending();
            string followUp = kind == "lsp-diff"
                ? "Yes — apply the previewed .lsp edit now: call apply_lsp_edit with confirm=true using EXACTLY the SEARCH/REPLACE diff you showed."
                : "Yes — apply the proposed plan exactly as previewed, using the resolver's exact target points. Do not re-derive targets.";
            // The confirmation goes through StartTurn like typed text, so it passes the same busy
            // and credential checks and gets a fresh dry-run of its own.
            StartTurn(followUp);
        }

        static void RejectPending() {
            // With nothing pending, REJECT does nothing and sends nothing back.
            if (pendingKind.Length == 0) return;
            ClearPending();
            Push(new JsonObject { ["type"] = "tool", ["name"] = "rejected", ["ok"] = true,
                ["summary"] = "proposal discarded — nothing was drawn or changed" });
        }

        /// <summary>
        /// Called at the start of every turn and on APPLY/REJECT. It always pushes "plan_done",
        /// even when nothing was pending, so the page can remove any leftover buttons.
        /// </summary>
        static void ClearPending() {
            pendingIntent = null;
            pendingKind = "";
            Push(new JsonObject { ["type"] = "plan_done" });
            // The highlight is cleared through MainThread.Invoke, and any failure is swallowed,
            // because clearing is cosmetic.
            try { MainThread.Invoke(() => { DryRunHighlight.Clear(); return true; }); } catch { }
        }

        /// <summary>Called from the pick commands: forward the picked text to the palette.</summary>
        internal static void PushPick(string text) => Push(new JsonObject { ["type"] = "pick", ["text"] = text });

        // ---- in-process update ----
        static void StartUpdateCheck() {
            // The check runs at most once per session. It is skipped in headless runs and when the
            // gateway is not in use, and the flag is set before the task starts, so a second
            // "ready" does not start another one.
            if (updateChecked || MelbelixApp.Headless || !LlmAuth.UseGateway) return;
            updateChecked = true;
            Task.Run(async () => {
                try {
                    string bundle = UpdateChecker.InstalledBundle();
                    // SweepOld only runs when an installed bundle is found.
                    if (bundle != null) UpdateChecker.SweepOld(bundle);
                    var info = await UpdateChecker.FetchLatestAsync();
                    // An update event goes to the page only when the latest version is newer than
                    // the running one. Size is in bytes, so for example 15,728,640 bytes is
                    // reported as 15.0 MB.
                    if (info != null && UpdateChecker.IsNewer(info.Version, UpdateChecker.CurrentVersion))
                        Push(new JsonObject { ["type"] = "update", ["version"] = info.Version,
                            ["current"] = UpdateChecker.CurrentVersion, ["size_mb"] = System.Math.Round(info.Size / 1048576.0, 1) });
                } catch { /* updates are best-effort */ }
            });
        }

        static void InstallUpdate() {
            if (updateRunning) return;
            updateRunning = true;
            Task.Run(async () => {
                bool ok = false;
                try {
                    // Each progress message from the installer is pushed to the chat as its own
                    // note, prefixed with "update: ".
                    string result = await UpdateChecker.DownloadAndInstallAsync(n => Push(new JsonObject { ["type"] = "note", ["text"] = "update: " + n }));
                    ok = true;
                    Push(new JsonObject { ["type"] = "note", ["text"] = result });
                } catch (Exception ex) {
                    Push(new JsonObject { ["type"] = "note", ["text"] = "update failed: " + ex.Message });
                } finally {
                    // "update_done" is sent whether the install succeeded or failed, so the page
                    // can re-enable its button, and only then is the guard released.
                    Push(new JsonObject { ["type"] = "update_done", ["ok"] = ok });
                    updateRunning = false;
                }
            });
        }

        static void RestoreCheckpoint() {
            // Restore is refused mid-turn. Otherwise, the checkpoint's restore result or the error
            // text is shown as a note.
            if (busy) { Push(new JsonObject { ["type"] = "error", ["error"] = "wait for the current turn to finish before restoring" }); return; }
            string result;
            try { result = MainThread.Invoke(() => Checkpoints.RestoreLast()); }
            catch (Exception ex) { result = "restore failed: " + ex.Message; }
            Push(new JsonObject { ["type"] = "note", ["text"] = result });
        }

        /// <summary>Retrieval context for the request, read on the main thread. Empty when no
        /// drawing is open.</summary>
        static string CollectRetrieval(string text, System.Collections.Generic.ISet<string> excludeKeys, int budget) {
            // The read runs through MainThread.Invoke under a document lock and inside a committed
            // transaction. A missing document yields an empty string, which adds nothing to the
            // context.
            return MainThread.Invoke(() => {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return "";
                using (doc.LockDocument()) {
                    using (var tr = doc.Database.TransactionManager.StartTransaction()) {
                        string ctx = Retrieval.Attach(tr, doc.Database, text, excludeKeys, budget);
                        tr.Commit();
                        return ctx;
                    }
                }
            });
        }

        static Mentions.Result CollectMentions(string text) {
            // Returns an empty Result when no drawing is open, so StartTurn's later uses of
            // FloorLevels, Keys and Context still have a value.
            return MainThread.Invoke(() => {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new Mentions.Result();
                using (doc.LockDocument()) {
                    using (var tr = doc.Database.TransactionManager.StartTransaction()) {
                        var result = Mentions.Collect(tr, doc.Database, text);
                        tr.Commit();
                        return result;
                    }
                }
            });
        }

        /// <summary>
        /// Returns the dry-run text to append to the context and outputs the intent that the APPLY
        /// gate will use. One step resolves the whole message; several steps produce a numbered
        /// plan, each step resolved on its own.
        /// </summary>
        static string ResolveDryRun(string text, out ResolvedIntent intentOut) {
            intentOut = null;
            List<string> steps;
            try { steps = TargetFinder.SplitSteps(text); }
            catch { steps = new List<string> { text }; }
            // Zero or one step both take this path, which resolves the full message text rather
            // than the split step.
            if (steps.Count <= 1) {
                ResolvedIntent intent = ResolveIntent(text);
                // An unresolved single request adds nothing to the context and leaves the intent
                // null, so OfferPending cannot offer a tool plan.
                if (intent == null) return "";
                intentOut = intent;
                Highlight(intent);
                return "\nTARGET FINDER DRY-RUN (deterministic resolver — NO changes were made" + (intent.TargetPoints.Count > 0 ? "; targets are highlighted in the drawing" : "") + "):\n" +
                       intent.Report + "\nResolvedIntent: " + intent.ToJson() + "\n";
            }
            // Multi-step sequencing: pre-resolve each step so the model executes them IN ORDER
            // with deterministic targets, instead of leaving the whole chain buried in free context.
            var sb = new StringBuilder();
            sb.Append("\nMULTI-STEP PLAN — this request has ").Append(steps.Count)
              .Append(" steps, each dry-run resolved below. Execute them IN ORDER: after every mutating step read its result and the Drawing state line before starting the next; a failed step is diagnosed and retried ONCE, then you continue or stop and report — never skip ahead silently. Finish with a per-step summary.\n");
            ResolvedIntent first = null;
            for (int i = 0; i < steps.Count; i++) {
                // Each step is headed with its position and quoted text, for example: STEP 2/3:
                // "delete the stair".
                sb.Append("\nSTEP ").Append(i + 1).Append('/').Append(steps.Count).Append(": \"").Append(steps[i]).Append("\"\n");
                ResolvedIntent intent = ResolveIntent(steps[i]);
                if (intent == null) {
                    sb.Append("(no structured resolution — run resolve_target when you reach this step)\n");
                    continue;
                }
                string rep = intent.Report.Trim();
                // Each step's report is capped at 1,200 chars, so a long chain of steps cannot
                // take over the context.
                sb.Append(rep.Length > 1200 ? rep.Substring(0, 1200) + "…" : rep).Append('\n');
                sb.Append("ResolvedIntent: ").Append(intent.ToJson()).Append('\n');
                // The first step whose action is not a query becomes the gate intent and the only
                // one highlighted. For steps (query, draw, delete), that is the draw step.
                if (first == null && intent.Action != "query") first = intent;
            }
            intentOut = first;
            if (first != null) Highlight(first);
            return sb.ToString();
        }

        static ResolvedIntent ResolveIntent(string text) {
            return MainThread.Invoke(() => {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return null;
                try {
                    ResolvedIntent r;
                    using (doc.LockDocument()) {
                        using (var tr = doc.Database.TransactionManager.StartTransaction()) {
                            r = TargetFinder.Resolve(tr, doc.Database, text);
                            tr.Commit();
                        }
                    }
                    // Exactly 0.1 is also discarded, matching the strict greater-than check in
                    // OfferPending. Any exception during resolution also returns null.
                    return r.Confidence <= 0.1 ? null : r;   // never inject a NoMatch as if deterministic
                } catch { return null; }
            });
        }

        static void Highlight(ResolvedIntent intent) {
            try {
                MainThread.Invoke(() => {
                    // This short highlight runs while the turn starts. OfferPending shows a longer
                    // one if the result becomes a pending proposal.
                    if (intent.TargetPoints.Count > 0) DryRunHighlight.Show(intent.TargetPoints, 5000);
                    if (intent.ProposedPolyline.Count >= 2) DryRunHighlight.ShowPath(intent.ProposedPolyline, 5000);
                    return true;
                });
            } catch { }
        }

        static void PushStatus() {
            bool ok = LlmAuth.CredentialsAvailable(out string err);
            // Reports whether credentials are available, and why not when they are missing. The
            // account email is only included when the gateway is in use and the user is signed in.
            Push(new JsonObject {
                ["type"] = "status",
                ["provider"] = LlmAuth.ProviderName,
                ["model"] = LlmClient.Model,
                ["mode"] = LlmClient.Mode,
                ["brain"] = ArchitectBrain.Enabled,
                ["gateway"] = LlmAuth.UseGateway,
                ["account"] = LlmAuth.UseGateway && GoogleAuth.SignedIn ? GoogleAuth.Email : string.Empty,
                ["credentials_ok"] = ok,
                ["credentials_error"] = ok ? string.Empty : err
            });
        }

        static void StartGoogleSignIn() {
            // When sign-in is not configured, the reason is shown as an error and no browser is
            // opened.
            if (!GoogleAuth.Configured(out string why)) {
                Push(new JsonObject { ["type"] = "error", ["error"] = why });
                return;
            }
            Push(new JsonObject { ["type"] = "note", ["text"] = "Opening the browser to sign in with Google — finish the consent page there." });
            Task.Run(async () => {
                try {
                    string who = await GoogleAuth.SignInAsync();
                    Push(new JsonObject { ["type"] = "note", ["text"] = "Signed in as " + who + "." });
                } catch (Exception ex) {
                    Push(new JsonObject { ["type"] = "error", ["error"] = "Google sign-in failed: " + ex.Message });
                }
                // Status is pushed after both success and failure, so the page's account display
                // matches the actual sign-in state.
                PushStatus();
            });
        }

        // Clickable answer options: hand the question + options to the palette, which renders
        // them as buttons so the user never has to type an answer for an enumerable choice.
        internal static void ShowAskOptions(string question, IEnumerable<string> options) {
            var opts = new JsonArray();
            foreach (string o in options) opts.Add(o);
            // Setting this flag makes the next "done" event skip its quieter chime, because the
            // question chime has already played this turn.
            askedThisTurn = true;
            Push(new JsonObject { ["type"] = "ask", ["question"] = question, ["options"] = opts });
            Chime(question: true);
        }

        // In-app sound cues: a chime when Drariza needs you (question asked, plan proposed) and a
        // quieter one when an answer is done. Best-effort, never throws.
        static void Chime(bool question) {
            // Headless runs stay silent. Sound failures are swallowed.
            if (MelbelixApp.Headless) return;
            try {
                if (question) System.Media.SystemSounds.Exclamation.Play();
                else System.Media.SystemSounds.Asterisk.Play();
            } catch { }
        }

        static void Push(JsonObject evt) {
            var view = webView;
            // Events pushed before the palette exists are dropped rather than queued.
            if (view == null) return;   // palette not shown yet
            string type = evt["type"]?.GetValue<string>() ?? "";
            // Every "done" resets askedThisTurn, so the suppression only covers the turn in which
            // the question was asked.
            if (type == "done") { if (!askedThisTurn) Chime(question: false); askedThisTurn = false; }
            else if (type == "plan") Chime(question: true);   // approval-question highlight
            // The event is embedded as a JSON literal in a call to the page's window.onBridge
            // function.
            string js = "window.onBridge(" + evt.ToJsonString() + ")";
            try {
                // Background tasks push events too. BeginInvoke moves those calls to the WebView's
                // own thread without blocking the caller, and any script or marshalling failure is
                // swallowed.
                if (view.InvokeRequired) view.BeginInvoke(new Action(() => view.CoreWebView2?.ExecuteScriptAsync(js)));
                else view.CoreWebView2?.ExecuteScriptAsync(js);
            } catch { }
        }

        static void Msg(string s) {
            // Writes to the active document's command line. With no open document, nothing is
            // written and nothing throws.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + s); } catch { }
        }
    }
}
