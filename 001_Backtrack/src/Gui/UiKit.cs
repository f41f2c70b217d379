/*
 * Builds overlay UI that matches the game's look. FontFrom takes a font from a game Label, or from
 * the first Label anywhere under a node. WindowTheme installs that font with fixed sizes and
 * Box-made styleboxes for each Button and VScrollBar state. ClonePlainButton duplicates a game
 * button, gives each descendant CanvasItem its own material through UnshareMaterial, and adds its
 * own left-click press-and-release handling. Text and Box are small factories used alongside the
 * theme.
 */
using System.Linq;
using Godot;
using MegaCrit.Sts2.Core.Helpers;

namespace Backtrack.Gui;

/// <summary>
/// Overlay chrome styled like the game's own screens: the game's font borrowed from its labels,
/// the game's panel and button look, and StsColors for text and accents.
/// </summary>
internal static class UiKit
{
    /// <summary>
    /// Dark, nearly opaque panel fill; WindowEdge is a translucent gold that WindowTheme also uses
    /// as the normal Button border.
    /// </summary>
    public static readonly Color WindowPanel = new(0.08f, 0.07f, 0.06f, 0.97f);
    public static readonly Color WindowEdge = new(0.94f, 0.78f, 0.32f, 0.55f);
    public static readonly Color DimText = new(1f, 0.965f, 0.886f, 0.55f);

    /// <summary>A Node has no font property of its own; borrow one from a game Label.</summary>
    public static Font FontFrom(Node source) => source switch
    {
        Label label => label.GetThemeFont("font"),
        null => null,
        _ => source.FindChildren("*", "Label", true, false).OfType<Label>().FirstOrDefault()?.GetThemeFont("font"),
    };

    /// <summary>A shared material affects every CanvasItem using it, so cloned UI gets its own copy.</summary>
    public static void UnshareMaterial(CanvasItem item)
    {
        // A null item or null material leaves everything untouched; otherwise Duplicate gives the
        // item its own material, so later edits to it stay on this item.
        var shared = item?.Material;
        if (shared != null)
            item.Material = (Material)shared.Duplicate();
    }

    /// <summary>A plain text button cloned from a game button, so it looks and animates as one.</summary>
    public static Control ClonePlainButton(Control template, string text, System.Action<Control> onClick)
    {
        // Duplicate brings along the template's children and layout; visibility, tint and scale
        // are then reset so the clone shows at full size and colour whatever state the template
        // was in.
        var button = (Control)template.Duplicate();
        button.Visible = true;
        button.Modulate = Colors.White;
        button.Scale = Vector2.One;
        button.MouseFilter = Control.MouseFilterEnum.Stop;
        // Only the root stops the mouse; every descendant Control ignores it, so clicks reach the
        // root's GuiInput handler rather than a child.
        foreach (Node node in button.FindChildren("*", recursive: true, owned: false))
        {
            if (node is Control control)
                control.MouseFilter = Control.MouseFilterEnum.Ignore;
            if (node is CanvasItem item)
                UnshareMaterial(item);
        }
        // The controller prompt icon is hidden and the first Label found gets the new text; if
        // either child is missing, that step is simply skipped.
        if (button.FindChild("ControllerIcon", recursive: true, owned: false) is CanvasItem icon)
            icon.Visible = false;
        if (button.FindChild("Label", recursive: true, owned: false) is Label label)
            label.Text = text;
        // Captured by the handlers below, one flag per button: a left press sets it, and a later
        // left release clears it and calls onClick, so a click needs both press and release on
        // this button.
        var pressed = false;
        button.GuiInput += e =>
        {
            if (e is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left)
            {
                if (mouse.Pressed)
                    pressed = true;
                else if (pressed)
                {
                    pressed = false;
                    onClick(button);
                }
                // Every left-button event, press or release, is marked handled here, not only the
                // one that clicks.
                button.AcceptEvent();
            }
        };
        // A tint above 1.0 brightens on hover; leaving restores white and clears pressed, so
        // pressing, leaving, returning and then releasing does not click.
        button.MouseEntered += () => button.Modulate = new Color(1.25f, 1.25f, 1.25f);
        button.MouseExited += () =>
        {
            pressed = false;
            button.Modulate = Colors.White;
        };
        return button;
    }

    /// <summary>
    /// padX sets the left and right content margins and padY the top and bottom; border width and
    /// corner radius apply to all sides. For example, Box(c, e) gives a 2 px border, 8 px corners
    /// and 16 by 10 padding.
    /// </summary>
    public static StyleBoxFlat Box(Color background, Color border, int borderWidth = 2, int radius = 8, float padX = 16, float padY = 10)
    {
        var s = new StyleBoxFlat
        {
            BgColor = background,
            BorderColor = border,
            ContentMarginLeft = padX,
            ContentMarginRight = padX,
            ContentMarginTop = padY,
            ContentMarginBottom = padY,
        };
        s.SetBorderWidthAll(borderWidth);
        s.SetCornerRadiusAll(radius);
        return s;
    }

    /// <summary>
    /// The label ignores the mouse and centres its text vertically; a width of 0 sets no minimum
    /// width, so the label sizes to its text.
    /// </summary>
    public static Label Text(string text, int size, Color color, HorizontalAlignment align = HorizontalAlignment.Left, float width = 0)
    {
        var l = new Label
        {
            Text = text,
            HorizontalAlignment = align,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(width, 0),
        };
        // Size and colour are set as overrides on the label itself, so they win over any theme,
        // including WindowTheme.
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    /// <summary>The game's own theme look for our windows: real font, themed buttons and scrollbars.</summary>
    public static Theme WindowTheme(Font? font = null)
    {
        var theme = new Theme();
        // With no font, DefaultFont stays unset and Godot falls back to its default font.
        if (font != null)
            theme.DefaultFont = font;
        theme.DefaultFontSize = 22;
        theme.SetColor("font_color", "Label", StsColors.cream);

        // For Buttons, the fill darkens when pressed or disabled and the border turns gold on
        // hover, press and focus. The focus box has a transparent fill, so only its border draws
        // over the other state.
        theme.SetStylebox("normal", "Button", Box(new Color(0.17f, 0.14f, 0.11f), WindowEdge));
        theme.SetStylebox("hover", "Button", Box(new Color(0.25f, 0.20f, 0.14f), StsColors.gold));
        theme.SetStylebox("pressed", "Button", Box(new Color(0.12f, 0.10f, 0.08f), StsColors.gold));
        theme.SetStylebox("focus", "Button", Box(Colors.Transparent, StsColors.gold));
        theme.SetStylebox("disabled", "Button", Box(new Color(0.12f, 0.11f, 0.10f, 0.8f), new Color(1, 1, 1, 0.12f)));
        theme.SetColor("font_color", "Button", StsColors.cream);
        theme.SetColor("font_hover_color", "Button", StsColors.gold);
        theme.SetColor("font_pressed_color", "Button", StsColors.gold);
        theme.SetColor("font_focus_color", "Button", StsColors.cream);
        theme.SetColor("font_disabled_color", "Button", new Color(1, 1, 1, 0.3f));
        theme.SetFontSize("font_size", "Button", 22);
        theme.SetStylebox("hover_pressed", "Button", Box(new Color(0.3f, 0.24f, 0.14f), StsColors.gold));
        theme.SetColor("font_hover_pressed_color", "Button", StsColors.gold);

        // Scrollbar parts have no border, with 4 px radius and padding. The grabber's gold alpha
        // rises from 0.35 when idle to 0.6 on hover and 0.8 while dragged.
        theme.SetStylebox("scroll", "VScrollBar", Box(new Color(1, 1, 1, 0.04f), Colors.Transparent, 0, 4, 4, 4));
        theme.SetStylebox("grabber", "VScrollBar", Box(new Color(0.94f, 0.78f, 0.32f, 0.35f), Colors.Transparent, 0, 4, 4, 4));
        theme.SetStylebox("grabber_highlight", "VScrollBar", Box(new Color(0.94f, 0.78f, 0.32f, 0.6f), Colors.Transparent, 0, 4, 4, 4));
        theme.SetStylebox("grabber_pressed", "VScrollBar", Box(new Color(0.94f, 0.78f, 0.32f, 0.8f), Colors.Transparent, 0, 4, 4, 4));
        return theme;
    }
}
