using Godot;

namespace Backtrack.Gui;

/// <summary>Two triangles: pointing back for the rewind, forward when <see cref="Forward"/> is set.</summary>
internal sealed partial class TapeGlyph : Control
{
    public bool Forward;

    public override void _Draw()
    {
        // Each triangle takes half the width and the full height, 32 by 40 at the minimum size.
        float h = Size.Y, w = Size.X / 2;
        for (int i = 0; i < 2; i++)
        {
            float x = i * w;
            var pts = Forward
                ? new[] { new Vector2(x, 0), new Vector2(x + w, h / 2), new Vector2(x, h) }
                : new[] { new Vector2(x + w, 0), new Vector2(x, h / 2), new Vector2(x + w, h) };
            // A dark outline under the white fill
            DrawPolyline([.. pts, pts[0]], new Color(0, 0, 0, 0.6f), 6, true);
            DrawColoredPolygon(pts, Colors.White);
        }
    }
}
