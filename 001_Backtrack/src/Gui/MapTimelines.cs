using System.Text.Json;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Logging;

namespace Backtrack.Gui;

/// <summary>
/// Draws the timelines on the map screen and rewinds from a click on them.
///
/// A timeline is the checkpoint it was saved at and the ones above it on the way there.
/// The dead-end ones are the run's abandoned timelines, such as where you died. Each one is
/// positioned by the *recorded* map coordinates, not by the map's current route, so drawing
/// never changes which map points are clickable.
/// </summary>
internal static class MapTimelines
{
    /// <summary>
    /// Static, so the on/off choice carries over to every map screen for the rest of the session.
    /// </summary>
    private static bool _shown = true;

    /// <summary>Where each checkpoint was: its act and the coordinates of the map it was on.</summary>
    private static readonly Dictionary<(long Run, int Seq), (int Act, List<MapCoord> Coords)?> Places = new();

    /// <summary>This timeline's color (you're always gold).</summary>
    private static readonly Color Mine = new(0.98f, 0.82f, 0.36f);

    /// <summary>A dead run's line and cross.</summary>
    private static readonly Color Died = new(1.0f, 0.40f, 0.36f);

    private static readonly Color[] Palette =
    {
        new(0.50f, 0.78f, 1.00f),
        new(0.80f, 0.60f, 1.00f),
        new(0.40f, 0.92f, 0.82f),
        new(1.00f, 0.62f, 0.35f),
        new(1.00f, 0.55f, 0.78f),
        new(0.70f, 0.95f, 0.45f),
    };

    /// <summary>One checkpoint shown at a map point: whether it's on your timeline, its color and a note.</summary>
    private sealed record Spot(CheckpointInfo Checkpoint, bool Mine, Color Color, string Note);

    public static void Attach(NMapScreen screen)
    {
        var map = screen.GetNodeOrNull<Control>("TheMap");
        var points = screen.GetNodeOrNull<Control>("TheMap/Points");
        // Attaching twice to one screen is a no-op, detected by the lines node's name.
        if (map == null || points == null || map.GetNodeOrNull("BacktrackTimelineLines") != null)
            return;

        // The canvas starts at Origin and spans 12000x16000, covering content x from -4000 to 8000
        // and y from -8000 to 8000; it ignores the mouse so clicks still reach the map points.
        var lines = new TimelineLines
        {
            Name = "BacktrackTimelineLines",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Position = TimelineLines.Origin,
            Size = new Vector2(12000, 16000),
        };
        map.AddChild(lines);
        // Inserting at the points' index puts the lines before the map points among the map's
        // children, so they draw underneath and the points stay on top.
        map.MoveChild(lines, points.GetIndex());

        var pins = new Control
        {
            Name = "BacktrackTimelinePins",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        map.AddChild(pins);

        var bar = new VBoxContainer
        {
            Name = "BacktrackTimelineBar",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Theme = UiKit.WindowTheme(),
        };
        bar.AddThemeConstantOverride("separation", 6);
        bar.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        bar.Position = new Vector2(24, 300);
        screen.AddChild(bar);

        var toggle = new Button
        {
            Name = "BacktrackTimelines",
            ToggleMode = true,
            ButtonPressed = _shown,
            CustomMinimumSize = new Vector2(220, 46),
        };
        toggle.AddThemeFontSizeOverride("font_size", 19);
        toggle.Text = _shown ? "Timelines: on" : "Timelines: off";
        bar.AddChild(toggle);

        var note = UiKit.Text("", 16, UiKit.DimText);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        note.CustomMinimumSize = new Vector2(220, 0);
        bar.AddChild(note);

        // Layer 110 draws the popup above the map, and ProcessMode Always keeps it working while
        // the tree is paused.
        var popup = new TimelinePopup
        {
            Name = "BacktrackTimelinePopup",
            Layer = 110,
            ProcessMode = Node.ProcessModeEnum.Always,
        };
        screen.AddChild(popup);

        // The map is rebuilt as you travel and which timelines are on record changes mid
        // run, so both redraw the whole thing from scratch on every change.
        toggle.Toggled += (on) =>
        {
            _shown = on;
            toggle.Text = on ? "Timelines: on" : "Timelines: off";
            Show(screen, map, points, lines, pins, note, popup);
        };
        screen.VisibilityChanged += () =>
        {
            // A hidden map screen never leaves its popup open.
            if (screen.Visible) Show(screen, map, points, lines, pins, note, popup);
            else popup.Close();
        };
        if (screen.Visible) Show(screen, map, points, lines, pins, note, popup);
    }

    private static void Show(NMapScreen screen, Control map, Control points, TimelineLines lines,
        Control pins, Label note, TimelinePopup popup)
    {
        foreach (var child in pins.GetChildren())
            child.QueueFree();
        lines.Routes.Clear();
        lines.Ends.Clear();
        note.Text = "";
        popup.Close();
        if (!_shown)
        {
            lines.QueueRedraw();
            return;
        }

        try
        {
            var run = Targets.ActiveRun();
            var state = RunManager.Instance.DebugOnlyGetState();
            // Read by reflection; if the field isn't found this yields null and nothing is drawn.
            var nodes = Traverse.Create(screen).Field("_mapPointDictionary").GetValue()
                as Dictionary<MapCoord, NMapPoint>;
            if (run == null || state == null || nodes == null)
            {
                lines.QueueRedraw();
                return;
            }

            int current = state.CurrentActIndex;
            // The footprint of where you are now: everything you'd have to give up to rewind.
            var nowPath = state.VisitedMapCoords.ToList();
            // Recorded coordinates only mean something on the current act's map, so other acts are
            // never placed.
            bool IsOnRoad(CheckpointInfo cp) => cp.ActIndex == current;
            var positions = new Dictionary<MapCoord, List<Spot>>();

            // The center of a map point in the map's content, while that point still exists.
            Vector2? Center(MapCoord coord)
            {
                if (!nodes.TryGetValue(coord, out var point) || point == null || !GodotObject.IsInstanceValid(point))
                    return null;
                // In map-content coordinates, the same space the lines draw in after their
                // transform.
                return points.Position + point.Position + point.Size / 2f;
            }

            void Register(MapCoord at, Spot spot)
            {
                if (!positions.TryGetValue(at, out var list)) positions[at] = list = new();
                list.Add(spot);
            }

            // The timeline you're on: everything recorded above the checkpoint you stand at.
            var mine = run.CurrentTimeline();
            var mineAbove = mine.Select(c => c.Seq).ToHashSet();
            foreach (var cp in mine.Where(IsOnRoad))
            {
                var where = Place(run, cp);
                if (where is { Coords.Count: > 0 } && where.Value.Act == current)
                Register(where.Value.Coords[^1],
                    new Spot(cp, true, Mine,
                        cp.Seq == run.Head ? "where you are" : ""));
            }

            // The timelines you walked away from: checkpoints nobody chained onto that aren't
            // on your own timeline, each traced back by parent links to where it left yours.
            var hasChild = run.Checkpoints.Where(c => c.Parent != null).Select(c => c.Parent!.Value)
                .ToHashSet();
            // Ordering by Seq keeps each abandoned timeline's color the same from one redraw to
            // the next.
            var abandoned = run.Checkpoints.Where(c => !mineAbove.Contains(c.Seq) && !hasChild.Contains(c.Seq))
                .OrderBy(c => c.Seq).ToList();

            // Each fight you died in, by the end of its timeline.
            var replay = ReplayStore.LoadRun(run.StartTime);

            int unreachable = 0, drawn = 0;
            foreach (var leaf in abandoned)
            {
                var chain = new List<CheckpointInfo>();
                // Walks parent links from the leaf until it reaches your timeline or the root, so
                // chain[0] is always the leaf; the cap of 500 stops the walk if the links ever
                // loop.
                for (CheckpointInfo? cur = leaf;
                     cur != null && !mineAbove.Contains(cur.Seq) && chain.Count < 500;
                     cur = run.Find(cur.Parent))
                    chain.Add(cur);
                var onRoad = chain.Where(IsOnRoad).ToList();
                if (onRoad.Count == 0) { ++unreachable; continue; }

                // Colors cycle, so the seventh drawn timeline reuses the first color; timelines in
                // other acts don't use one up.
                var color = Palette[drawn++ % Palette.Length];
                // Null hashes are excluded, so a fight with no room hash never matches a leaf with
                // none.
                var death = replay?.Fights.FirstOrDefault(f => !f.Won && f.RoomHash != null
                    && f.RoomHash == leaf.Hash)?.Encounter;
                var why = death != null ? "died to " + death
                    : leaf.ActIndex == current ? "abandoned here" : "";
                foreach (var cp in onRoad)
                {
                    var where = Place(run, cp);
                    if (where is { Coords.Count: > 0 } && where.Value.Act == current)
                        Register(where.Value.Coords[^1],
                            new Spot(cp, false, color, cp == leaf ? why : ""));
                }

                // onRoad keeps the chain's leaf-first order, so this is the newest checkpoint in
                // this act, and its recorded path covers the whole route through the act.
                var bottom = Place(run, onRoad[0]);
                if (bottom is not { Coords: { Count: > 0 } coords } || bottom.Value.Act != current)
                    continue;
                // A saved position might no longer be on the map: then its route isn't drawn.
                if (!coords.All(nodes.ContainsKey))
                    continue;
                // The stretch shared with your own path isn't drawn, bar the point the fork
                // leaves it at, so only the spur the fork made is the extra visual weight.
                int shared = 0;
                // Counts the prefix shared with your path. With recorded [A,B,C,D] and current
                // [A,B,E], shared is 2, so drawing starts at B and shows B-C-D.
                while (shared < coords.Count && shared < nowPath.Count && coords[shared].Equals(nowPath[shared]))
                    ++shared;
                var route = coords.Skip(Math.Max(0, shared - 1))
                    .Select(Center).OfType<Vector2>().ToList();
                // A route needs two centers to make a segment; a point with no live node is
                // dropped from it.
                if (route.Count >= 2)
                    lines.Routes.Add((route, color));
                // The cross or ring only goes on when the leaf itself is in this act, not just one
                // of its ancestors.
                if (leaf.ActIndex == current && Center(coords[^1]) is { } end)
                    lines.Ends.Add((end, death != null ? Died : color, death != null));
            }
            lines.QueueRedraw();

            // Stacked where they share a point, or they'd sit on top of each other and only
            // the newest would be reachable.
            foreach (var (coord, group) in positions)
            {
                if (Center(coord) is not { } center) continue;
                // Newest first, so the tooltip's six and the popup's eight show the latest
                // checkpoints.
                var pin = new TimelinePin(run, group.OrderByDescending(s => s.Checkpoint.Seq).ToList(), popup)
                {
                    Name = $"BacktrackPin_{coord.col}_{coord.row}",
                    Position = center + new Vector2(16, -44),
                };
                pins.AddChild(pin);
            }

            note.Text = unreachable switch
            {
                0 => "",
                1 => "1 abandoned timeline is in another act (the Backtrack window lists it).",
                _ => $"{unreachable} abandoned timelines are in other acts (the Backtrack window lists them).",
            };
        }
        catch (Exception e)
        {
            // Any failure leaves the map usable and only logs; pins added before it stay.
            Log.Warn("[Backtrack] Could not show the timelines on the map: " + e.Message);
        }
    }

    /// <summary>
    /// Where a checkpoint was: its act and the recorded map coordinates, read out of its
    /// file. Memoized per run; a checkpoint's file is immutable.
    /// </summary>
    private static (int Act, List<MapCoord> Coords)? Place(RunIndex run, CheckpointInfo cp)
    {
        // Keyed by run start time and Seq, so checkpoints from different runs never share an
        // entry. A failed read is cached as null too, so a bad file isn't reopened on every
        // redraw.
        if (Places.TryGetValue((run.StartTime, cp.Seq), out var known))
            return known;

        (int, List<MapCoord>)? place = null;
        try
        {
            // Checkpoint files are gzipped JSON.
            using var fs = File.OpenRead(Path.Combine(run.Dir, cp.File));
            using var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress);
            using var doc = JsonDocument.Parse(gz);
            var root = doc.RootElement;
            if (root.TryGetProperty("current_act_index", out var actEl)
                && actEl.TryGetInt32(out int act)
                && root.TryGetProperty("visited_map_coords", out var coordsEl)
                && coordsEl.ValueKind == JsonValueKind.Array)
            {
                var coords = new List<MapCoord>();
                foreach (var c in coordsEl.EnumerateArray())
                {
                    if (c.TryGetProperty("col", out var colEl) && c.TryGetProperty("row", out var rowEl))
                        coords.Add(new MapCoord(colEl.GetInt32(), rowEl.GetInt32()));
                }
                place = (act, coords);
            }
        }
        catch (Exception e)
        {
            Log.Warn($"[Backtrack] Can't tell where checkpoint #{cp.Seq} was on the map: {e.Message}");
        }
        Places[(run.StartTime, cp.Seq)] = place;
        return place;
    }

    private static string Describe(Spot spot)
    {
        var cp = spot.Checkpoint;
        var parts = new List<string>
        {
            cp.FloorLabel + " · " + cp.RoomLabel,
            $"HP {cp.Hp}/{cp.MaxHp} · {cp.Gold} gold",
        };
        // Your own timeline shows its note as is, possibly empty; others read like "abandoned,
        // died to X".
        string what = spot.Mine ? spot.Note
            : spot.Note.Length > 0 ? "abandoned, " + spot.Note : "abandoned";
        string ago = Ago(cp.CapturedAt);
        parts.Add(what.Length > 0 ? what + ", " + ago : ago);
        return string.Join("  ·  ", parts);
    }

    private static string Ago(long unixSeconds)
    {
        var span = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        if (span.TotalMinutes < 1) return "just now";
        // Truncates: 90 seconds reads "1 min ago". A timestamp in the future gives a negative span
        // and reads "just now".
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} min ago";
        if (span.TotalDays < 1) return $"{(int)span.TotalHours} h ago";
        return $"{(int)span.TotalDays} d ago";
    }

    /// <summary>
    /// The lines of the abandoned timelines between the map points: dashed, ending in a
    /// cross where you died and a ring where you left off.
    /// </summary>
    private sealed partial class TimelineLines : Control
    {
        /// <summary>The map content's origin: lines draw outside its own bounds.</summary>
        public static readonly Vector2 Origin = new(-4000, -8000);

        public readonly System.Collections.Generic.List<(List<Vector2> Route, Color Color)> Routes = new();
        public readonly System.Collections.Generic.List<(Vector2 At, Color Color, bool Died)> Ends = new();

        public override void _Draw()
        {
            // Undoes the control's own offset so routes use map-content coordinates: a point at
            // (100, 200) draws at local (4100, 8200).
            DrawSetTransform(-Origin);
            foreach (var (route, color) in Routes)
            {
                var c = color; c.A = 0.85f;
                for (int i = 1; i < route.Count; i++)
                    DrawDashedLine(route[i - 1], route[i], c, 6f, 14f);
            }
            foreach (var (at, color, died) in Ends)
            {
                if (died)
                {
                    var r = new Vector2(22, 22);
                    DrawLine(at - r, at + r, color, 7f, true);
                    DrawLine(at + new Vector2(-r.X, r.Y), at + new Vector2(r.X, -r.Y), color, 7f, true);
                }
                else
                    DrawArc(at, 40f, 0, Mathf.Tau, 48, color with { A = 0.9f }, 5f, true);
            }
        }
    }

    /// <summary>The checkpoints at one map point: a disc per timeline, hover, then click for the list.</summary>
    private sealed partial class TimelinePin : Control
    {
        private readonly RunIndex _run;
        private readonly List<Spot> _spots;
        private readonly TimelinePopup _popup;
        private readonly List<Color> _dots;
        private PanelContainer? _tip;

        public TimelinePin(RunIndex run, List<Spot> spots, TimelinePopup popup)
        {
            _run = run;
            _spots = spots;
            _popup = popup;
            // At most four distinct colors become dots, and the width follows them: three dots
            // make the pin 86 wide. Every spot still reaches the tooltip and popup.
            _dots = spots.Select(s => s.Color).Distinct().Take(4).ToList();
            var size = new Vector2(26 * _dots.Count + 8, 34);
            Size = size;
            CustomMinimumSize = size;
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            MouseEntered += ShowTip;
            MouseExited += HideTip;
        }

        public override void _Draw()
        {
            for (int i = 0; i < _dots.Count; i++)
            {
                var at = new Vector2(17 + 26 * i, 17);
                bool main = _dots[i] == Mine;
                DrawCircle(at, 12, new Color(0.05f, 0.04f, 0.03f, 0.85f));
                DrawCircle(at, 9, main ? _dots[i] : _dots[i] with { A = 0.75f });
            }
        }

        public override void _GuiInput(InputEvent e)
        {
            // Acts on release, not on press.
            if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false })
            {
                HideTip();
                // The popup is on its own canvas layer, so it takes a position in canvas
                // coordinates rather than the pin's local ones.
                _popup.Open(_run, _spots, GetGlobalTransformWithCanvas().Origin + new Vector2(Size.X + 12, 0));
                AcceptEvent();
            }
        }

        private void ShowTip()
        {
            // Removes any earlier tip so a repeated enter never stacks two.
            HideTip();
            _tip = new PanelContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                Position = new Vector2(Size.X + 10, -6),
                ZIndex = 50,
            };
            _tip.AddThemeStyleboxOverride("panel",
                UiKit.Box(UiKit.WindowPanel, UiKit.WindowEdge, 1, 8, 14, 8));
            var col = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            col.AddThemeConstantOverride("separation", 2);
            _tip.AddChild(col);
            foreach (var spot in _spots.Take(6))
                col.AddChild(UiKit.Text(Describe(spot), 18, spot.Mine ? StsColors.cream : spot.Color));
            if (_spots.Count > 6)
                col.AddChild(UiKit.Text($"… and {_spots.Count - 6} more", 16, UiKit.DimText));
            col.AddChild(UiKit.Text("Click to rewind to one of these", 15, UiKit.DimText));
            AddChild(_tip);
        }

        private void HideTip()
        {
            if (_tip != null && GodotObject.IsInstanceValid(_tip))
                _tip.QueueFree();
            _tip = null;
        }
    }

    /// <summary>The click menu: one rewind button per timeline at the pin.</summary>
    private sealed partial class TimelinePopup : CanvasLayer
    {
        private Control? _root;

        public void Open(RunIndex run, List<Spot> spots, Vector2 at)
        {
            Close();
            // A full-screen root that stops the mouse catches clicks outside the panel; the panel
            // stops its own clicks so they don't reach the root.
            var root = new Control { MouseFilter = Control.MouseFilterEnum.Stop, Theme = UiKit.WindowTheme() };
            root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            // Clicking outside the panel just backs out.
            root.GuiInput += e =>
            {
                // Any mouse button press closes, right clicks included.
                if (e is InputEventMouseButton { Pressed: true }) Close();
            };
            AddChild(root);
            _root = root;

            var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
            panel.AddThemeStyleboxOverride("panel",
                UiKit.Box(UiKit.WindowPanel, StsColors.gold, 2, 10, 18, 14));
            root.AddChild(panel);
            var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            col.AddThemeConstantOverride("separation", 8);
            panel.AddChild(col);
            col.AddChild(UiKit.Text("Rewind to", 22, StsColors.gold));

            int row = 0;
            foreach (var spot in spots.Take(8))
            {
                var cp = spot.Checkpoint;
                var line = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                line.AddThemeConstantOverride("separation", 12);
                col.AddChild(line);
                var go = new Button
                {
                    Name = $"BacktrackPinRewind{row++}",
                    Text = cp.Seq == run.Head ? "You're here" : "Rewind",
                    Disabled = cp.Seq == run.Head,
                    CustomMinimumSize = new Vector2(130, 40),
                };
                go.AddThemeFontSizeOverride("font_size", 18);
                go.Pressed += () =>
                {
                    // Close only queues the free, so the handler that is running finishes first.
                    Close();
                    // Does nothing while a rewind is already running.
                    if (Rewinder.Busy) return;
                    // A fresh index: the map on screen may be seconds old.
                    var fresh = CheckpointStore.LoadRun(run.StartTime);
                    var target = fresh?.Find(cp.Seq);
                    if (fresh != null && target != null)
                        Rewinder.Begin(fresh, target);
                };
                line.AddChild(go);
                line.AddChild(UiKit.Text(Describe(spot), 18,
                    spot.Mine ? StsColors.cream : spot.Color));
            }
            var close = new Button { Name = "BacktrackPinClose", Text = "Close", CustomMinimumSize = new Vector2(130, 40) };
            close.AddThemeFontSizeOverride("font_size", 18);
            close.Pressed += Close;
            col.AddChild(close);

            // Beside the pin, kept on screen.
            var vp = root.GetViewportRect().Size;
            // Measures the panel after its contents are added, so the clamp below uses its real
            // size.
            panel.ResetSize();
            var size = panel.GetCombinedMinimumSize();
            // The Math.Max keeps the upper bound from dropping below 10 when the panel is larger
            // than the viewport; the panel then sits at 10.
            panel.Position = new Vector2(
                Mathf.Clamp(at.X, 10, Math.Max(10, vp.X - size.X - 10)),
                Mathf.Clamp(at.Y - 20, 10, Math.Max(10, vp.Y - size.Y - 10)));
        }

        public void Close()
        {
            if (_root != null && GodotObject.IsInstanceValid(_root)) _root.QueueFree();
            _root = null;
        }
    }
}
