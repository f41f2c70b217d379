using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Nodes;

namespace Backtrack.Gui;

/// <summary>A full-screen black curtain, and, over it, the rewind.</summary>
internal static class Curtain
{
    private static CanvasLayer? _layer;
    private static ColorRect? _rect;
    private static Control? _center;
    private static Label? _label;

    private static ColorRect? _tape;
    private static ShaderMaterial? _tapeMaterial;
    private static Control? _osd;
    private static TapeGlyph? _glyph;
    private static Label? _osdLabel;
    /// <summary>
    /// Layer indices into the tape texture. Null when no rewind is playing.
    /// </summary>
    private static List<int>? _reel;
    private static ulong _started;
    private static double _seconds;

    private const string TapeShader = "\nshader_type canvas_item;\nuniform sampler2DArray tape : filter_linear, repeat_disable;\nuniform float layer_a = 0.0;\nuniform float layer_b = 0.0;\nuniform float blend = 0.0;\nuniform float time = 0.0;\nuniform float strength = 1.0;\n\nfloat hash(vec2 p) {\n    return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453);\n}\n\nvec3 frame(vec2 uv) {\n    uv = clamp(uv, vec2(0.0), vec2(1.0));\n    return mix(texture(tape, vec3(uv, layer_a)).rgb, texture(tape, vec3(uv, layer_b)).rgb, blend);\n}\n\nvoid fragment() {\n    float s = strength;\n    vec2 uv = UV;\n    float band_y = 1.0 - fract(time * 0.8);\n    float band = smoothstep(0.08, 0.0, abs(uv.y - band_y)) * s;\n    float jitter = hash(vec2(floor(uv.y * 270.0), floor(time * 24.0))) - 0.5;\n    uv.x += jitter * (0.002 * s + 0.035 * band);\n    uv.y += sin(time * 13.0) * 0.0015 * s;\n    float shift = 0.0025 * s + 0.006 * band;\n    vec3 col = vec3(frame(uv + vec2(shift, 0.0)).r, frame(uv).g, frame(uv - vec2(shift, 0.0)).b);\n    col *= 1.0 - 0.12 * s * mod(floor(FRAGCOORD.y / 2.0), 2.0);\n    col = mix(col, vec3(hash(floor(FRAGCOORD.xy / 2.0) + fract(time) * 97.0)), 0.35 * band);\n    float grey = dot(col, vec3(0.299, 0.587, 0.114));\n    col = mix(col, vec3(grey) * vec3(0.93, 1.0, 1.07), 0.3 * s);\n    vec2 d = UV - 0.5;\n    col *= 1.0 - dot(d, d) * 0.7 * s;\n    COLOR = vec4(col, COLOR.a); // (the curtain's fade-out)\n}";

    /// <summary>
    /// A freed layer counts as hidden and isn't touched.
    /// </summary>
    public static bool Visible => _layer is not null && GodotObject.IsInstanceValid(_layer) && _layer.Visible;

    /// <summary>Whether the tape is still rolling through its frames.</summary>
    public static bool Animating => _reel is not null && Elapsed < _seconds;

    private static double Elapsed => (Time.GetTicksUsec() - _started) / 1e6;

    /// <summary>Shows the plain black curtain with the text centred on it. When the curtain is
    /// already up, only the text changes.</summary>
    public static void Show(string text)
    {
        try
        {
            // Builds the curtain when it was never built or its layer has been freed.
            if (_layer is null || !GodotObject.IsInstanceValid(_layer))
                Build();

            _label!.Text = text;
            _osdLabel!.Text = text;
            // When the curtain is already up, a running rewind keeps rolling under the new text.
            // Both labels get it, so whichever one is shown is current.
            if (_layer!.Visible)
                return;

            // Without a reel, Tick stops driving the shader and Hide doesn't wait.
            _reel = null;
            _tape!.Visible = _osd!.Visible = false;
            _center!.Visible = true;
            // Undoes the alpha of 0 left by an earlier fade-out.
            _rect!.Modulate = Colors.White;
            _layer.Visible = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Rolls the tape through <paramref name="reel"/>, the layers of the recorded frames,
    /// with the rewind glyph (or the forward one when <paramref name="forward"/>) and the text over it.
    /// Shows the plain curtain instead when there's no reel, no tape texture, or the effect is off.</summary>
    public static void Rewind(string text, List<int>? reel, bool forward = false)
    {
        if (reel is not { Count: > 0 } || RewindTape.Texture is not { } tape
                                       || !BacktrackConfig.Current.RewindEffect)
        {
            Show(text);
            return;
        }

        try
        {
            if (_layer is null || !GodotObject.IsInstanceValid(_layer))
                Build();

            _tapeMaterial!.SetShaderParameter("tape", tape);
            _reel = reel;
            _started = Time.GetTicksUsec();
            // The whole trail of frames right through, thirty to the second
            _seconds = Math.Clamp(reel.Count * RewindTape.FrameSeconds / 2, 0.5, 1.4);
            _glyph!.Forward = forward;
            _glyph.Visible = BacktrackConfig.Current.RewindVhsLook > 0;
            _glyph.QueueRedraw();
            _label!.Text = _osdLabel!.Text = text;
            _center!.Visible = false;
            _tape!.Visible = _osd!.Visible = true;
            // Sets the shader for the first frame now, instead of leaving the previous run's
            // layers until the next Tick.
            Play();

            _rect!.Modulate = Colors.White;
            _layer!.Visible = true;
        }
        catch (Exception e)
        {
            Log.Warn($"[Backtrack] Can't show the rewind: {e.Message}");
            // Clearing the reel stops Hide from waiting on a tape that isn't shown.
            _reel = null;
            Show(text);
        }
    }

    /// <summary>Waits until the tape has rolled through, then fades the curtain out.</summary>
    public static async Task Hide()
    {
        if (_layer is null || !GodotObject.IsInstanceValid(_layer) || !_layer.Visible)
            return;

        var tree = (SceneTree)Engine.GetMainLoop();
        // Checks once per process frame until the roll is done.
        while (Animating)
            await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);

        var fade = _rect!.CreateTween();
        // The tape and both texts are children of the rect, so they fade with its modulate.
        fade.TweenProperty(_rect, "modulate:a", 0f, 0.35);
        await _rect.ToSignal(fade, Tween.SignalName.Finished);
        HideNow();
    }

    public static void HideNow()
    {
        if (_layer is not null && GodotObject.IsInstanceValid(_layer))
            _layer.Visible = false;
        _reel = null;
    }

    /// <summary>The tape layer's playback, one frame.</summary>
    internal static void Tick()
    {
        // Keeps running after the roll, so the look can wind down over the held frame.
        if (_layer is { Visible: true } && _reel is not null)
            Play();
    }

    /// <summary>Points the tape at the frames for this moment: the position along the reel follows
    /// an ease-in, ease-out curve over the run, blending between neighbouring frames. Once the reel's
    /// run out it holds on the last frame. The look is full over the roll and winds down afterwards,
    /// to no less than 0.3.</summary>
    private static void Play()
    {
        if (_reel is null || _tapeMaterial is null)
            return;

        double elapsed = Elapsed;
        double progress = Math.Clamp(elapsed / _seconds, 0, 1);
        // Quadratic ease in and out: progress 0.25 gives 0.125, 0.5 gives 0.5, and 0.75 gives
        // 0.875.
        double eased = progress < 0.5
            ? 2 * progress * progress
            : 1 - Math.Pow(-2 * progress + 2, 2) / 2;
        // At progress 1 this is the last index, so from and to both name the last frame and blend
        // is 0, which is the hold. A one-frame reel always shows its only layer.
        double layer = eased * (_reel.Count - 1);
        int from = (int)Math.Floor(layer);
        int to = Math.Min(from + 1, _reel.Count - 1);
        _tapeMaterial.SetShaderParameter("layer_a", (float)_reel[from]);
        _tapeMaterial.SetShaderParameter("layer_b", (float)_reel[to]);
        _tapeMaterial.SetShaderParameter("blend", (float)(layer - from));
        // Keeps counting after the roll, so the band and jitter stay in motion over the held
        // frame.
        _tapeMaterial.SetShaderParameter("time", (float)elapsed);

        // After the roll the look loses 1.75 per second and reaches the 0.3 floor 0.4 s later.
        double strength = elapsed <= _seconds ? 1 : Math.Max(0.3, 1 - (elapsed - _seconds) * 1.75);
        // A RewindVhsLook of 0 turns the whole look off, matching the hidden glyph.
        _tapeMaterial.SetShaderParameter("strength", (float)(strength * BacktrackConfig.Current.RewindVhsLook));
    }

    /// <summary>Lifts the frame cap while the tape rolls, and freezes the rendering on the last frame
    /// once it has run out, for as long as the returned handle is held.</summary>
    public static IDisposable Rush() => new FrameRush();

    /// <summary>Uncaps the frame rate for as long as it's held and, once the tape has run out, stops
    /// the render loop so the picture holds. Counted, so nested holds restore only on the last
    /// release.</summary>
    private sealed class FrameRush : IDisposable
    {
        private static int _rushing;
        private static int _maxFps;
        private static bool _drawing;

        private bool _disposed;

        public FrameRush()
        {
            // Only the first hold saves the cap and the render loop state. Nested holds just
            // count.
            if (_rushing++ > 0)
                return;

            _maxFps = Engine.MaxFps;
            _drawing = RenderingServer.RenderLoopEnabled;
            // A MaxFps of 0 means no cap.
            Engine.MaxFps = 0;
            // The render loop is switched off after a frame has been drawn, once the tape has run out
            if (!RenderingServer.Singleton.IsConnected(RenderingServer.SignalName.FramePostDraw, Drawn))
                RenderingServer.Singleton.Connect(RenderingServer.SignalName.FramePostDraw, Drawn);
        }

        /// <summary>After each drawn frame: waits while the tape still rolls, then stops the render
        /// loop if still held, and unhooks itself.</summary>
        private static void OnDrawn()
        {
            if (_rushing > 0 && Animating)
                return;

            // Stopping the render loop keeps the last drawn frame on screen. After the final
            // release the loop is left as it is.
            if (_rushing > 0)
                RenderingServer.RenderLoopEnabled = false;
            // Fires at most once per first hold, because only the constructor of the first hold
            // connects it.
            RenderingServer.Singleton.Disconnect(RenderingServer.SignalName.FramePostDraw, Drawn);
        }

        public void Dispose()
        {
            // A second Dispose must not count down again.
            if (_disposed)
                return;
            _disposed = true;

            if (--_rushing > 0)
                return;

            if (RenderingServer.Singleton.IsConnected(RenderingServer.SignalName.FramePostDraw, Drawn))
                RenderingServer.Singleton.Disconnect(RenderingServer.SignalName.FramePostDraw, Drawn);
            // Restores the render loop state seen at the first hold.
            RenderingServer.RenderLoopEnabled = _drawing;
            RestoreFrameCap(_maxFps);
        }

        /// <summary>Puts the frame cap back. Where something else has set it meanwhile, the game's
        /// background mode handlers that saved the uncapped 0 get the original cap instead.</summary>
        private static void RestoreFrameCap(int cap)
        {
            // A cap that is still 0 means nothing else changed it meanwhile, so the saved cap goes
            // straight back.
            if (Engine.MaxFps == 0)
            {
                Engine.MaxFps = cap;
                return;
            }

            try
            {
                var saved = AccessTools.Field(typeof(NBackgroundModeHandler), "_savedMaxFps");
                // Handlers that saved the uncapped 0 would later put it back and leave the game
                // uncapped. When the original cap was 0 there's nothing to correct.
                if (saved is not null && cap != 0)
                {
                    var root = ((SceneTree)Engine.GetMainLoop()).Root;
                    if (root is not null)
                        foreach (Node node in root.FindChildren("*", "", true, false))
                            if (node is NBackgroundModeHandler { } handler && saved.GetValue(handler) is int stored && stored == 0)
                                saved.SetValue(handler, cap);
                }
            }
            catch (Exception e)
            {
                Log.Warn($"[Backtrack] Could not put the frame cap back: {e.Message}");
            }
        }

        /// <summary>
        /// One callable instance, so Connect, IsConnected and Disconnect all refer to the same
        /// handler.
        /// </summary>
        private static readonly Callable Drawn = Callable.From(OnDrawn);
    }

    private static void Build()
    {
        _layer = new CanvasLayer
        {
            Name = "BacktrackCurtain",
            Layer = 127,
            Visible = false,
        };

        // Keeps mouse input from reaching the game under the curtain.
        _rect = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Stop };
        _rect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(_rect);

        // On top of it: the tape. The array's layers are the recorded frames, and the shader blends
        // between two of them and adds the videotape look: a rolling band, line jitter, a colour
        // split, scanlines, noise, a cold desaturated tint and a vignette.
        _tapeMaterial = new ShaderMaterial
        {
            Shader = new() { Code = TapeShader },
        };

        _tape = new ColorRect
        {
            Name = "Tape",
            Visible = false,
            Material = _tapeMaterial,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _tape.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _rect.AddChild(_tape);

        // And the row over the tape: glyph, then the screen's words beside it
        _osd = new HBoxContainer
        {
            Name = "Osd",
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Position = new(56, 44),
        };
        _osd.AddThemeConstantOverride("separation", 18);
        _glyph = new() { CustomMinimumSize = new(64, 40) };
        _osd.AddChild(_glyph);
        _osdLabel = UiKit.Text("", 32, Colors.White, HorizontalAlignment.Left);
        _osdLabel.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.75f));
        _osdLabel.AddThemeConstantOverride("outline_size", 8);
        _osd.AddChild(_osdLabel);
        _rect.AddChild(_osd);

        _center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _rect.AddChild(_center);

        _label = UiKit.Text("", 30, StsColors.cream, HorizontalAlignment.Center);
        _center.AddChild(_label);

        // Its _Process calls Tick every frame. Tick itself checks that the curtain is up.
        _layer.AddChild(new CurtainClock { Name = "Clock" });

        ((SceneTree)Engine.GetMainLoop()).Root.AddChild(_layer);
    }
}

/// <summary>Advances the tape layer one frame per game frame, while it's up.</summary>
internal sealed partial class CurtainClock : Node
{
    public override void _Process(double delta) => Curtain.Tick();
}
