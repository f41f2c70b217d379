/*
 * Keeps one reusable text notice on its own canvas layer, building it on first use or after the
 * layer is freed. Show and Hide share a counter, so a timed hide runs only if no newer Show or
 * Hide came first.
 */
using Godot;

namespace Backtrack.Gui;

/// <summary>
/// A small toast anchored top-center over the game.
/// When a duration is given, the notice hides itself after that many seconds.
/// </summary>
internal static class Notice
{
    private static CanvasLayer? _layer;
    private static Label?       _label;
    private static int          _shown;

    public static void Show(string text, double seconds = 0)
    {
        try
        {
            if (_layer is null || !GodotObject.IsInstanceValid(_layer)) Build();
            _label!.Text = text;
            _layer!.Visible = true;

            // Example: Show("a", 3) takes token 1; a Show("b") before the timer fires makes _shown
            // 2, so the first timeout sees 1 != 2 and leaves "b" up.
            var token = ++_shown;
            if (seconds > 0)
                ((SceneTree)Engine.GetMainLoop()).CreateTimer(seconds)
                    .Timeout += () => { if (token == _shown) Hide(); };
        }
        catch (System.Exception) { /* hints are best-effort */ }
    }

    public static void Hide()
    {
        // Bumping the counter voids any pending timeout from an earlier Show.
        _shown++;
        if (_layer is not null && GodotObject.IsInstanceValid(_layer)) _layer.Visible = false;
    }

    private static void Build()
    {
        // Starts hidden; Show makes it visible after setting the text.
        _layer = new CanvasLayer { Name = "BacktrackNotice", Layer = 128, Visible = false };

        // Ignore lets clicks pass through the notice's containers to the game.
        var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopWide);
        margin.AddThemeConstantOverride("margin_top", 48);
        _layer.AddChild(margin);

        var center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        margin.AddChild(center);

        var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        panel.AddThemeStyleboxOverride("panel",
            UiKit.Box(new Color(0.080f, 0.070f, 0.060f, 0.92f),
                      new Color(0.940f, 0.780f, 0.320f, 0.7f), 2, 10, 28f, 14f));
        center.AddChild(panel);

        _label = UiKit.Text("", 26, MegaCrit.Sts2.Core.Helpers.StsColors.cream, HorizontalAlignment.Center);
        panel.AddChild(_label);

        ((SceneTree)Engine.GetMainLoop()).Root.CallDeferred(Node.MethodName.AddChild, _layer);
    }
}
