/*
 * Watches every node the scene tree adds and hands the game's screens to the code that adds
 * Backtrack controls to them. The main menu, pause menu, game over screen, combat UI and map
 * screen are handled on their own Ready signal. Merchant rooms go to ShopPins at once. Each Ready
 * handler runs through Guard, so an exception from a changed layout is logged and not thrown out
 * of the signal. Menu and game over buttons are copies of an existing game button, named
 * BacktrackButton so a second Ready adds nothing. The main menu button shows while any runs exist;
 * the pause and game over ones need an active run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backtrack.Gui;
using Godot;
using MegaCrit.Sts2.addons.mega_text;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.GodotExtensions;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Nodes.Screens.GameOverScreen;
using MegaCrit.Sts2.Core.Nodes.Screens.MainMenu;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Nodes.Screens.PauseMenu;


namespace Backtrack;

// Adds the Backtrack buttons to the game's screens as they enter the scene tree, once each
// screen is ready.
internal static class UiHooks
{
    private const string ButtonName = "BacktrackButton";
    private const string MenuLocKey = "BACKTRACK_BUTTON";

    /// <summary>
    /// Set the first time InjectMenuLoc finds a manager, so the locale-change subscription is made
    /// once even though InjectMenuLoc runs on every main menu Ready and again on each locale
    /// change.
    /// </summary>
    private static bool _locSubscribed;

    public static void Install()
    {
        var tree = (SceneTree)Engine.GetMainLoop();
        // Fires for every node added anywhere; nodes of types not matched below are ignored.
        tree.NodeAdded += node =>
        {
            switch (node)
            {
                case NMainMenu menu:
                    menu.Ready += () => Guard("main menu", () => AttachMainMenu(menu));
                    break;
                case NPauseMenu pause:
                    pause.Ready += () => Guard("pause menu", () => AttachPauseMenu(pause));
                    break;
                case NGameOverScreen screen:
                    screen.Ready += () => Guard("game over screen", () => AttachGameOver(screen));
                    break;
                case NCombatUi combat:
                    combat.Ready += () => Guard("combat", () => UndoButtons.Attach(combat));
                    break;
                case NMerchantRoom shop:
                    // Unlike the others, the shop is handed over when it is added, not on its
                    // Ready.
                    ShopPins.Apply(shop);
                    break;
                case NMapScreen mapScreen:
                    mapScreen.Ready += () => Guard("map", () => MapTimelines.Attach(mapScreen));
                    break;
            }
        };
    }

    /// <summary>
    /// Logs any exception from the attach step with the screen it came from, so a failure costs
    /// only that one button.
    /// </summary>
    static void Guard(string where, Action attach)
    {
        try
        {
            attach();
        }
        catch (Exception e)
        {
            Log.Error($"[Backtrack] Failed to add the {where} button: {e}");
        }
    }

    private static void AttachMainMenu(NMainMenu menu)
    {
        InjectMenuLoc();
        var buttons = menu.GetNodeOrNull<Control>("%MainMenuTextButtons");
        var source = buttons?.GetNodeOrNull<NMainMenuTextButton>("AbandonRunButton");
        if (buttons == null || source == null)
        {
            Log.Warn("[Backtrack] Main menu layout not recognised; no Backtrack button");
            return;
        }
        // A child already named BacktrackButton means this menu has the button, so nothing is
        // added twice.
        if (buttons.GetNodeOrNull(ButtonName) != null) return;

        // The Scripts flag keeps the game's button script, so the cast holds. The Signals flag is
        // left out, so the source's connections, such as Abandon run's own handler, are not
        // copied.
        var button = (NMainMenuTextButton)source.Duplicate((int)(Node.DuplicateFlags.Groups | Node.DuplicateFlags.Scripts));
        button.Name = ButtonName;
        // Just below Abandon run.
        buttons.AddChild(button);
        // AddChild puts the button last, then it moves one past the source: with Abandon run at
        // index 3, the button goes to 4 and later buttons shift down.
        buttons.MoveChild(button, source.GetIndex() + 1);
        button.SetLocalization(MenuLocKey);
        button.Connect(NClickableControl.SignalName.Released,
            Callable.From((NButton b) => BacktrackScreen.OpenMenu(b)));

        // Checked again whenever the Continue button shows or hides and whenever the Backtrack
        // screen closes.
        var cont = buttons.GetNodeOrNull<Control>("ContinueButton");
        if (cont != null) cont.VisibilityChanged += RefreshButton;
        BacktrackScreen.Closed += RefreshButton;
        // BacktrackScreen.Closed is static, so the handler is removed when the button leaves the
        // tree; otherwise it would outlive the menu.
        button.TreeExiting += () => BacktrackScreen.Closed -= RefreshButton;
        RefreshButton();

        // Shows the button only while there are runs to go back in.
        void RefreshButton()
        {
            // A handler can still call this after the button has been freed, so a freed button is
            // left alone.
            if (!Godot.GodotObject.IsInstanceValid(button)) return;
            bool has = Targets.AnyRuns();
            if (button.Visible != has) button.Visible = has;
        }
    }

    // Puts the button's label into the game's main menu table, and again whenever the locale
    // changes.
    private static void InjectMenuLoc()
    {
        var manager = LocManager.Instance;
        if (manager == null) return;
        manager.GetTable("main_menu_ui").MergeWith(new Dictionary<string, string>
        {
            [MenuLocKey] = "Backtrack",
        });
        if (_locSubscribed) return;
        _locSubscribed = true;
        // The flag is set before subscribing, so later calls only merge the table again.
        manager.SubscribeToLocaleChange(InjectMenuLoc);
    }

    private static void AttachPauseMenu(NPauseMenu pause)
    {
        var container = pause.GetNodeOrNull<Control>("%ButtonContainer");
        var source = container?.GetNodeOrNull<NPauseMenuButton>("SaveAndQuit");
        if (container == null || source == null)
        {
            Log.Warn("[Backtrack] Pause menu layout not recognised; no Backtrack button");
            return;
        }
        if (container.GetNodeOrNull(ButtonName) != null) return;

        var button = (NPauseMenuButton)source.Duplicate((int)(Node.DuplicateFlags.Groups | Node.DuplicateFlags.Scripts));
        button.Name = ButtonName;
        UiKit.UnshareMaterial(button.GetNodeOrNull<CanvasItem>("ButtonImage"));
        // Just above Save and quit.
        container.AddChild(button);
        // Moving to the source's own index pushes the source down one: with Save and quit at 4,
        // the button takes 4 and Save and quit moves to 5.
        container.MoveChild(button, source.GetIndex());
        button.GetNode<MegaLabel>("Label").SetTextAutoSize("Backtrack");
        button.Connect(NClickableControl.SignalName.Released,
            Callable.From((NButton b) =>
            {
                // The run is looked up on each click, not when the button is made, so it matches
                // the run in progress.
                var run = Targets.ActiveRun();
                if (run != null) BacktrackScreen.Open(run, b);
            }));

        pause.VisibilityChanged += () =>
        {
            if (pause.Visible) RefreshPause();
        };
        RefreshPause();

        // Shows the button only during a run, and links the focus of the visible buttons in a
        // loop from top to bottom.
        void RefreshPause()
        {
            button.Visible = Targets.ActiveRun() != null;
            var shown = container.GetChildren().OfType<NPauseMenuButton>()
                .Where(b => b.Visible).ToList<Control>();
            for (int i = 0; i < shown.Count; i++)
            {
                // Adding Count before the modulo keeps the index from going negative. With three
                // visible buttons, the first's top neighbour is (0 - 1 + 3) % 3 = 2, the last, and
                // the last's bottom neighbour is 0.
                shown[i].FocusNeighborTop = shown[(i - 1 + shown.Count) % shown.Count].GetPath();
                shown[i].FocusNeighborBottom = shown[(i + 1) % shown.Count].GetPath();
            }
        }
    }

    private static void AttachGameOver(NGameOverScreen screen)
    {
        // No button without an active run; the run found here is the one the button opens later.
        var run = Targets.ActiveRun();
        if (run == null) return;
        var ui = screen.GetNodeOrNull<Control>("%Ui");
        var source = screen.GetNodeOrNull<Control>("%MainMenuButton");
        if (ui == null || source == null)
        {
            Log.Warn("[Backtrack] Game over screen layout not recognised; no Backtrack button");
            return;
        }
        if (ui.GetNodeOrNull(ButtonName) != null) return;

        var button = UiKit.ClonePlainButton(source, "Backtrack",
            pressed => BacktrackScreen.Open(run, pressed));
        button.Name = ButtonName;
        ui.AddChild(button);
        // Pinned to the bottom-left corner at its cloned size, 70 pixels in from the edges.
        button.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomLeft,
            Control.LayoutPresetMode.KeepSize, 70);
    }
}
