// Stands in for the game's screens: NGame (the root), the main menu, the run screen, the map, rooms, combat UI, pause and game-over screens.
using Godot;
using MegaCrit.Sts2.addons.mega_text;
using MegaCrit.Sts2.Core.Audio.Debug;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Merchant;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Nodes.Audio;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.GodotExtensions;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Nodes.Screens.Capstones;
using MegaCrit.Sts2.Core.Nodes.Screens.GameOverScreen;
using MegaCrit.Sts2.Core.Nodes.Screens.MainMenu;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Nodes.Screens.Overlays;
using MegaCrit.Sts2.Core.Nodes.Screens.PauseMenu;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Runs;

namespace MegaCrit.Sts2.Core.Nodes
{
    /// <summary>The game's root node: the current screen, the containers over it and the fade.</summary>
    public partial class NGame : Node
    {
        public static NGame? Instance { get; private set; }
        public NSceneContainer RootSceneContainer { get; private set; } = null!;
        public NTransition Transition { get; private set; } = null!;
        public NReactionContainer ReactionContainer { get; private set; } = null!;
        public NInputManager InputManager { get; private set; } = null!;
        public NMainMenu? MainMenu => RootSceneContainer.CurrentScene as NMainMenu;

        /// <summary>Builds the game's nodes under the tree's root and opens the main menu.</summary>
        public static NGame Create(SceneTree tree)
        {
            var game = new NGame { Name = "Game" };
            Instance = game;
            game.RootSceneContainer = Ui.Add(game, new NSceneContainer(), "RootSceneContainer");
            Ui.Add(game, new NOverlayStack(), "OverlayStack");
            Ui.Add(game, new NCapstoneContainer(), "CapstoneContainer");
            Ui.Add(game, new NModalContainer(), "ModalContainer");
            game.ReactionContainer = Ui.Add(game, new NReactionContainer(), "ReactionContainer");
            game.InputManager = Ui.Add(game, new NInputManager(), "InputManager");
            Ui.Add(game, new NHotkeyManager(), "HotkeyManager");
            Ui.Add(game, new NControllerManager(), "ControllerManager");
            Ui.Add(game, new NAudioManager(), "AudioManager");
            Ui.Add(game, new NRunMusicController(), "RunMusicController");
            Ui.Add(game, new NDebugAudioManager(), "DebugAudioManager");
            Ui.Add(game, new NBackgroundModeHandler(), "BackgroundModeHandler");
            game.Transition = Ui.Add(game, new NTransition { Visible = false }, "Transition");
            tree.Root.AddChild(game);
            game.RootSceneContainer.SetCurrentScene(NMainMenu.Create());
            return game;
        }

        /// <summary>Leaves the run (if any) and opens the main menu.</summary>
        public async Task ReturnToMainMenu()
        {
            var runs = RunManager.Instance;
            // Leaving a co-op run for the menu ends this side's connection.
            if (runs.IsMultiplayer && runs.NetService.IsConnected) runs.NetService.Disconnect(Multiplayer.NetError.Quit);
            if (runs.IsInProgress) runs.CleanUp(toMainMenu: true);
            RootSceneContainer.SetCurrentScene(NMainMenu.Create());
            NAudioManager.Instance?.StopMusic();
            if (Transition.Modulate.A > 0f) await Transition.FadeIn();
        }

        /// <summary>Puts a set-up run on screen, in the room it was saved in (or on the map).</summary>
        public async Task LoadRun(RunState state, SerializableRoom? room)
        {
            RootSceneContainer.SetCurrentScene(NRun.Create(state));
            var runs = RunManager.Instance;
            runs.Launch();
            await runs.GenerateMap();
            await runs.LoadIntoLatestMapCoord(AbstractRoom.FromSerializable(room, state));
            NAudioManager.Instance?.PlayMusic();
        }
    }

    public partial class NTargetManager : Node
    {
        public bool IsInSelection { get; set; }
    }

    public partial class NTopBar : Control
    {
        public override void _Process(double delta)
        {
            if (RunManager.Instance.DebugOnlyGetState() is not { } s || LocalContext.GetMe(s) is not { } me) return;
            var text = $"{me.Creature.Name}  HP {me.Creature.CurrentHp}/{me.Creature.MaxHp}  Gold {me.Gold}  Act {s.CurrentActIndex + 1} Floor {s.TotalFloor}  " +
                       $"Deck {me.Deck.Count}  Relics {string.Join(", ", me.Relics.Select(r => r.Title.GetFormattedText()))}  " +
                       $"Potions {string.Join(", ", me.Potions.Select(p => p?.Title.GetFormattedText() ?? "-"))}";
            var label = GetNode<Label>("Status");
            if (label.Text != text) label.Text = text;
        }
    }

    public partial class NGlobalUi : Control
    {
        public NMapScreen MapScreen { get; internal set; } = null!;
        public NTargetManager TargetManager { get; internal set; } = null!;
        public NTopBar TopBar { get; internal set; } = null!;
    }

    /// <summary>The run's screen: the top bar, the room, the map, and the pause menu.</summary>
    public partial class NRun : Control
    {
        public static NRun? Instance { get; private set; }
        public RunState State { get; private set; } = null!;
        public NGlobalUi GlobalUi { get; private set; } = null!;
        Node _roomContainer = null!;
        public Node? RoomNode => _roomContainer.GetChildren().FirstOrDefault();
        public NPauseMenu PauseMenu { get; private set; } = null!;

        public override void _EnterTree() => Instance = this;
        public override void _ExitTree() { if (Instance == this) Instance = null; }

        public static NRun Create(RunState state)
        {
            var run = new NRun { Name = "Run", State = state };
            run._roomContainer = Ui.Add(run, new Control(), "RoomContainer");
            var ui = run.GlobalUi = Ui.Add(run, new NGlobalUi(), "GlobalUi");
            ui.TopBar = Ui.Add(ui, new NTopBar(), "TopBar");
            Ui.Label(ui.TopBar, "Status", "");
            Ui.Button(ui.TopBar, "MapButton", "Map", () => run.ShowMap());
            Ui.Button(ui.TopBar, "PauseButton", "Pause", () => run.OpenPauseMenu());
            ui.MapScreen = Ui.Add(ui, NMapScreen.Create(), "MapScreen");
            ui.TargetManager = Ui.Add(ui, new NTargetManager(), "TargetManager");
            run.PauseMenu = Ui.Add(run, NPauseMenu.Create(), "PauseMenu");
            return run;
        }

        void SetRoom(Node node, string name)
        {
            Ui.Clear(_roomContainer);
            GlobalUi.MapScreen.Close();
            Ui.Add(_roomContainer, node, name);
        }

        public void ShowMap() => GlobalUi.MapScreen.Open(State);

        /// <summary>Redraws the room after another player changed it (a vote, a purchase).</summary>
        public void RefreshRoom()
        {
            if (RoomNode is NMerchantRoom shop) shop.RefreshStock();
            if (RoomNode is NEventRoom ev) ev.RefreshOptions();
            if (GlobalUi.MapScreen.Visible) ShowMap();
        }
        public void OpenPauseMenu() => PauseMenu.Open();

        public void ShowCombat(CombatRoom room) => SetRoom(NCombatRoom.Create(room), "CombatRoom");
        public void ShowEvent(EventRoom room) => SetRoom(NEventRoom.Create(room), "EventRoom");
        public void ShowMerchant(MerchantRoom room) => SetRoom(NMerchantRoom.Create(room), "MerchantRoom");
        public void ShowRestSite(RestSiteRoom room) => SetRoom(NRestSiteRoom.Create(room), "RestSiteRoom");

        public void ShowRoomDone(AbstractRoom room)
        {
            var done = new Control();
            SetRoom(done, "RoomDone");
            Ui.Label(done, "Label", room switch
            {
                CombatRoom c => $"{c.Encounter?.Title.GetFormattedText() ?? "Fight"}: won",
                EventRoom e => $"{e.CanonicalEvent?.Title.GetFormattedText() ?? "Event"}: done",
                _ => $"{room.RoomType}: done",
            });
            Ui.Button(done, "ProceedButton", "Proceed", ShowMap);
        }

        public void ShowActStart()
        {
            var start = new Control();
            SetRoom(start, "ActStart");
            Ui.Label(start, "Label", $"Act {State.CurrentActIndex + 1}: {State.Act.Title.GetFormattedText()}");
        }

        public void ShowGameOver(bool won)
        {
            GlobalUi.MapScreen.Close();
            PauseMenu.Close();
            AddChild(NGameOverScreen.Create(won));
        }

        public override void _UnhandledInput(InputEvent @event)
        {
            if (@event.IsActionPressed("ui_cancel") && !RunManager.Instance.IsGameOver)
            {
                GetViewport().SetInputAsHandled();
                if (PauseMenu.Visible) PauseMenu.Close(); else if (GlobalUi.MapScreen.Visible) GlobalUi.MapScreen.Close(); else PauseMenu.Open();
            }
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.MainMenu
{
    public partial class NMainMenuTextButton : NButton
    {
        public void SetLocalization(string key) =>
            GetNode<MegaLabel>("Label").SetTextAutoSize(new Localization.LocString("main_menu_ui", key).GetFormattedText());
    }

    /// <summary>Submenus the main menu opens over itself; one of each kind.</summary>
    public partial class NSubmenuStack : Control
    {
        public T GetSubmenuType<T>() where T : Control, new()
        {
            if (GetChildren().OfType<T>().FirstOrDefault() is { } existing) return existing;
            var menu = typeof(T) == typeof(NMultiplayerSubmenu) ? (T)(Control)NMultiplayerSubmenu.Create() : new T();
            menu.Visible = false;
            AddChild(menu);
            return menu;
        }
    }

    public partial class NMultiplayerSubmenu : Control
    {
        public new class MethodName : Control.MethodName
        {
            public static readonly StringName UpdateButtons = "UpdateButtons";
        }

        public static NMultiplayerSubmenu Create()
        {
            var menu = new NMultiplayerSubmenu { Name = "MultiplayerSubmenu" };
            Nodes.Ui.Label(menu, "Title", "Multiplayer");
            Nodes.Ui.Button(menu, "HostButton", "Host", () => menu.StartHostFromSave());
            Nodes.Ui.Button(menu, "BackButton", "Back", () => menu.Visible = false);
            return menu;
        }

        /// <summary>Shows "Continue co-op run" when a co-op save exists.</summary>
        public void UpdateButtons()
        {
            var label = GetNodeOrNull<Label>("HostButton/Label");
            if (label != null) label.Text = SaveManager.Instance.HasRunSave(multiplayer: true) ? "Host (continue co-op run)" : "Host (new co-op run)";
        }


        void StartHostFromSave()
        {
            var save = SaveManager.Instance.LoadAndCanonicalizeMultiplayerRunSave(Platform.PlatformUtil.LocalId);
            if (save is { Success: true, SaveData: { } s }) StartHost(s);
            else Log.Info("No co-op save to host: use the typed command `host PORT` to open a lobby for a new run.");
        }

        /// <summary>Opens a lobby for the saved co-op run; friends join it.</summary>
        public void StartHost(SerializableRun save)
        {
            Log.Info($"Hosting the co-op run {save.StartTime}");
            Multiplayer.Game.Lobby.LoadRunLobby.StartHost(save);
        }
    }

    /// <summary>The main menu: Continue, New Run, Abandon Run, Multiplayer, Quit.</summary>
    public partial class NMainMenu : Control
    {
        public NSubmenuStack SubmenuStack { get; private set; } = null!;

        public static NMainMenu Create()
        {
            var menu = new NMainMenu { Name = "MainMenu" };
            Nodes.Ui.Label(menu, "Title", "GAME (stand-in)");
            var buttons = Nodes.Ui.Add(menu, new VBoxContainer(), "MainMenuTextButtons", menu);
            void Button(string name, string key, Action onPress) => Nodes.Ui.Button<NMainMenuTextButton>(buttons, name, key, onPress).SetLocalization(key);
            Button("ContinueButton", "CONTINUE", () => Nodes.Ui.Run(Continue));
            Button("NewRunButton", "NEW_RUN", () => Nodes.Ui.Run(() => NewRun()));
            Button("AbandonRunButton", "ABANDON_RUN", () => { RunManager.AbandonSavedRun(); menu.RefreshButtons(); });
            Button("MultiplayerButton", "MULTIPLAYER", () => menu.OpenMultiplayerSubmenu());
            Button("QuitButton", "QUIT", () => menu.GetTree().Quit());
            menu.SubmenuStack = Nodes.Ui.Add(menu, new NSubmenuStack(), "SubmenuStack");
            menu.RefreshButtons();
            return menu;
        }

        /// <summary>Continue and Abandon show only while a single-player run is saved.</summary>
        public void RefreshButtons()
        {
            bool saved = SaveManager.Instance.HasRunSave();
            var buttons = GetNode<Control>("%MainMenuTextButtons");
            buttons.GetNode<Control>("ContinueButton").Visible = saved;
            buttons.GetNode<Control>("AbandonRunButton").Visible = saved;
            buttons.GetNode<Control>("NewRunButton").Visible = !saved;
        }

        public NMultiplayerSubmenu OpenMultiplayerSubmenu()
        {
            var submenu = SubmenuStack.GetSubmenuType<NMultiplayerSubmenu>();
            submenu.UpdateButtons();
            submenu.Visible = true;
            return submenu;
        }

        /// <summary>The game's own Continue: load the slot, set the run up, put it on screen.</summary>
        public static async Task Continue()
        {
            var load = SaveManager.Instance.LoadRunSave();
            if (!load.Success || load.SaveData is not { } save) { Log.Error($"Can't continue: {load.Status} {load.ErrorMessage}"); return; }
            var state = RunState.FromSerializable(save);
            await RunManager.Instance.SetUpSavedSingleplayer(state, save);
            NGame.Instance!.ReactionContainer.InitializeNetworking(new Multiplayer.NetSingleplayerGameService());
            await NGame.Instance.LoadRun(state, save.PreFinishedRoom);
        }

        public static async Task NewRun(string? seed = null)
        {
            if (SaveManager.Instance.HasRunSave()) { Log.Warn("A run is saved: continue or abandon it first."); return; }
            await RunManager.Instance.SetUpNewSingleplayer(seed);
            var state = RunManager.Instance.DebugOnlyGetState()!;
            await NGame.Instance!.LoadRun(state, null);
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.PauseMenu
{
    public partial class NPauseMenuButton : NButton { }

    /// <summary>The pause menu over a run: Resume, Settings, Save and Quit.</summary>
    public partial class NPauseMenu : Control
    {
        public static NPauseMenu Create()
        {
            var menu = new NPauseMenu { Name = "PauseMenu", Visible = false };
            Nodes.Ui.Label(menu, "Title", "Paused");
            var buttons = Nodes.Ui.Add(menu, new VBoxContainer(), "ButtonContainer", menu);
            Nodes.Ui.Button<NPauseMenuButton>(buttons, "Resume", "Resume", menu.Close);
            var save = Nodes.Ui.Button<NPauseMenuButton>(buttons, "SaveAndQuit", "Save and Quit", () => Nodes.Ui.Run(SaveAndQuit));
            save.AddChild(new TextureRect { Name = "ButtonImage", Material = new ShaderMaterial() });
            save.MoveChild(save.GetNode("ButtonImage"), 0);
            return menu;
        }

        public void Open() { Visible = true; GetTree().Paused = false; }
        public void Close() => Visible = false;

        /// <summary>Goes back to the main menu; the run stays as its last save has it (saved on entering and on finishing each room), written again with the new times.</summary>
        public static async Task SaveAndQuit()
        {
            var game = NGame.Instance!;
            var runs = RunManager.Instance;
            if (runs.DebugOnlyGetState() is { } state && runs.ShouldSave && !runs.IsGameOver && runs.NetService.Type != MegaCrit.Sts2.Core.Multiplayer.Game.NetGameType.Replay)
                SaveManager.Instance.SaveRunAgain(runs.IsMultiplayer, runs.RunTime, state.NumReloads);
            await game.Transition.FadeOut();
            await game.ReturnToMainMenu();
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.GameOverScreen
{
    public partial class NGameOverScreen : Control
    {
        public static NGameOverScreen Create(bool won)
        {
            var screen = new NGameOverScreen { Name = "GameOverScreen" };
            var ui = Nodes.Ui.Add(screen, new Control(), "Ui", screen);
            Nodes.Ui.Label(ui, "Title", won ? "Victory!" : "You died.");
            Nodes.Ui.Button(ui, "MainMenuButton", "Main Menu", () => Nodes.Ui.Run(() => NGame.Instance!.ReturnToMainMenu()), screen);
            return screen;
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.Map
{
    public partial class NMapPoint : NButton
    {
        public MapCoord Coord { get; set; }
    }

    public partial class NMapDrawings : Control
    {
        public SerializableMapDrawings? Drawings { get; private set; }
        public void LoadDrawings(SerializableMapDrawings? drawings) => Drawings = drawings;
    }

    /// <summary>The act's map: a point per room; the reachable ones can be pressed.</summary>
    public partial class NMapScreen : Control
    {
        private Dictionary<MapCoord, NMapPoint> _mapPointDictionary = new();
        int _builtAct = -1;
        long _builtRun;
        public NMapDrawings Drawings { get; private set; } = null!;

        public static NMapScreen Create()
        {
            var screen = new NMapScreen { Visible = false };
            var map = Nodes.Ui.Add(screen, new Control(), "TheMap");
            Nodes.Ui.Add(map, new Control(), "Points");
            screen.Drawings = Nodes.Ui.Add(map, new NMapDrawings(), "Drawings");
            Nodes.Ui.Label(screen, "Legend", "");
            Nodes.Ui.Button(screen, "BackButton", "Close map", () => screen.Close());
            return screen;
        }

        void Build(RunState state)
        {
            var points = GetNode<Control>("TheMap/Points");
            Nodes.Ui.Clear(points);
            _mapPointDictionary = new();
            _builtAct = state.CurrentActIndex;
            _builtRun = state.StartTime;
            if (state.Map is not { } map) return;
            foreach (var p in map.AllPoints.OrderBy(p => p.Coord.row).ThenBy(p => p.Coord.col))
            {
                var coord = p.Coord;
                var node = Nodes.Ui.Button<NMapPoint>(points, $"Point_{coord.col}_{coord.row}", $"{p.PointType} ({coord.col},{coord.row})", () => Travel(coord));
                node.Coord = coord;
                node.Position = new Vector2(560 + coord.col * 400, 960 - coord.row * 130);
                node.Size = new Vector2(64, 64);
                _mapPointDictionary[coord] = node;
            }
        }

        /// <summary>Marks visited and reachable points in their labels.</summary>
        void Refresh(RunState state)
        {
            if (_builtAct != state.CurrentActIndex || _builtRun != state.StartTime) Build(state);
            var next = RunManager.Instance.NextCoords();
            foreach (var (coord, node) in _mapPointDictionary)
            {
                var point = state.Map?.Get(coord);
                string mark = state.CurrentMapCoord == coord ? " <- you are here" : state.VisitedMapCoords.Contains(coord) ? " (visited)" : next.Contains(coord) ? " (reachable)" : "";
                node.GetNode<Label>("Label").Text = $"{point?.PointType} ({coord.col},{coord.row}){mark}";
                node.IsEnabled = next.Contains(coord);
            }
            GetNode<Label>("Legend").Text = $"Map of act {state.CurrentActIndex + 1}: {state.Act.Title.GetFormattedText()}";
        }

        public void Open(RunState state)
        {
            Refresh(state);
            Visible = true;
        }

        public void Close() => Visible = false;

        void Travel(MapCoord coord)
        {
            try
            {
                Close();
                Nodes.Ui.Run(() => RunManager.Instance.EnterMapCoord(coord));
            }
            catch (Exception e) { Log.Warn($"Can't go to ({coord.col},{coord.row}): {e.Message}"); }
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Combat
{
    public partial class NEndTurnButton : NButton
    {
        /// <summary>Where the button sits on screen, as a share of the viewport.</summary>
        private static Vector2 _showPosRatio = new(1604f / 1920f, 846f / 1080f);
    }

    public partial class NPlayerHand : Control
    {
        public static NPlayerHand? Instance { get; private set; }
        public override void _EnterTree() => Instance = this;
        public override void _ExitTree() { if (Instance == this) Instance = null; }
        public bool InCardPlay { get; set; }
        public bool IsInCardSelection { get; set; }
    }

    public partial class NPlayerTurnBanner : Label
    {
        public static NPlayerTurnBanner Create(int turnNumber) => new() { Name = "PlayerTurnBanner", Text = $"Turn {turnNumber}" };
    }

    public partial class NEnemyTurnBanner : Label
    {
        public static NEnemyTurnBanner Create() => new() { Name = "EnemyTurnBanner", Text = "Enemy Turn" };
    }

    public partial class NCombatStartBanner : Label
    {
        public static NCombatStartBanner Create() => new() { Name = "CombatStartBanner", Text = "Battle Start!" };
    }

    /// <summary>The fight's controls: the hand, the enemies, the end-turn button.</summary>
    public partial class NCombatUi : Control
    {
        public static NCombatUi Create()
        {
            var ui = new NCombatUi { Name = "CombatUi" };
            Nodes.Ui.Label(ui, "Enemies", "");
            Nodes.Ui.Label(ui, "Status", "");
            var hand = Nodes.Ui.Add(ui, new NPlayerHand(), "Hand");
            Nodes.Ui.Label(hand, "Cards", "");
            var end = Nodes.Ui.Button<NEndTurnButton>(ui, "EndTurnButton", "End Turn", EndTurn, ui);
            end.Position = new Vector2(1540, 810);
            end.Size = new Vector2(128, 72);
            return ui;
        }

        static void EndTurn()
        {
            var combat = CombatManager.Instance;
            if (combat.DebugOnlyGetState() is { } state && LocalContext.GetMe(state) is { } me)
                RunManager.Instance.ActionQueueSynchronizer.RequestEnqueue(new EndPlayerTurnAction(me, state.RoundNumber));
        }

        public override void _Process(double delta)
        {
            if (CombatManager.Instance.DebugOnlyGetState() is not { } state || LocalContext.GetMe(state) is not { } me) return;
            Set("Enemies", "Enemies: " + string.Join(", ", state.Enemies.Select((e, i) => $"{i + 1}. {e}{(e.IsDead ? " (dead)" : $" intends {e.Intent}")}")));
            var pcs = me.PlayerCombatState;
            Set("Status", $"Turn {pcs?.TurnNumber}  {state.CurrentSide} side  Energy {pcs?.Energy}/{pcs?.MaxEnergy}  HP {me.Creature.CurrentHp}/{me.Creature.MaxHp}  Block {me.Creature.Block}");
            Set("Hand/Cards", "Hand: " + string.Join(", ", (pcs?.Hand.Cards ?? new()).Select((c, i) => $"{i + 1}. {c}")));
        }

        void Set(string path, string text) { if (GetNodeOrNull<Label>(path) is { } l && l.Text != text) l.Text = text; }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Rooms
{
    public partial class NCombatRoom : Control
    {
        public static NCombatRoom? Instance { get; private set; }
        public CombatRoom Room { get; private set; } = null!;
        public override void _EnterTree() => Instance = this;
        public override void _ExitTree() { if (Instance == this) Instance = null; }

        public static NCombatRoom Create(CombatRoom room)
        {
            var node = new NCombatRoom { Room = room };
            Nodes.Ui.Label(node, "Title", room.Encounter?.Title.GetFormattedText() ?? "Fight");
            Nodes.Ui.Add(node, NCombatUi.Create(), "CombatUi");
            node.AddChild(NCombatStartBanner.Create());
            return node;
        }
    }

    public partial class NEventRoom : Control
    {
        public EventRoom Room { get; private set; } = null!;

        public static NEventRoom Create(EventRoom room)
        {
            var node = new NEventRoom { Room = room };
            Nodes.Ui.Label(node, "Title", room.CanonicalEvent?.Title.GetFormattedText() ?? "Event");
            Nodes.Ui.Add(node, new VBoxContainer(), "Options");
            node.RefreshOptions();
            RunManager.Instance.EventSynchronizer.OptionChosen += node.RefreshOptions;
            node.TreeExiting += () => RunManager.Instance.EventSynchronizer.OptionChosen -= node.RefreshOptions;
            return node;
        }

        public void RefreshOptions()
        {
            var box = GetNode<Node>("Options");
            Nodes.Ui.Clear(box);
            if (RunManager.Instance.EventSynchronizer.GetLocalEvent() is not { } e) return;
            var options = e.CurrentOptions;
            for (int i = 0; i < options.Count; i++)
            {
                int index = i;
                var b = Nodes.Ui.Button(box, $"Option{i + 1}", $"{i + 1}. {options[i].Title?.GetFormattedText()}{(options[i].IsLocked ? " (locked)" : "")}", () =>
                {
                    try { RunManager.Instance.EventSynchronizer.ChooseLocalOption(index); }
                    catch (Exception err) { Log.Warn($"Can't take that option: {err.Message}"); }
                });
                b.IsEnabled = !options[i].IsLocked;
            }
        }
    }

    /// <summary>The merchant: a button per item in stock.</summary>
    public partial class NMerchantRoom : Control
    {
        public MerchantRoom Room { get; private set; } = null!;

        public static NMerchantRoom Create(MerchantRoom room)
        {
            var node = new NMerchantRoom { Room = room };
            Nodes.Ui.Label(node, "Title", "Merchant");
            Nodes.Ui.Add(node, new VBoxContainer(), "Stock");
            Nodes.Ui.Button(node, "LeaveButton", "Leave", () => NRun.Instance?.ShowMap());
            node.Ready += node.RefreshStock;
            return node;
        }

        public void RefreshStock()
        {
            var box = GetNode<Node>("Stock");
            Nodes.Ui.Clear(box);
            MerchantInventory inv;
            try { inv = RunManager.Instance.MerchantSynchronizer.GetLocalInventory(); } catch { return; }
            int i = 0;
            foreach (var entry in inv.AllEntries)
            {
                var e = entry;
                var b = Nodes.Ui.Button(box, $"Item{++i}", $"{i}. {e.Describe()}{(e.IsStocked ? "" : " (sold)")}", () =>
                {
                    if (!RunManager.Instance.Buy(e)) Log.Info("Can't buy that.");
                    RefreshStock();
                });
                b.IsEnabled = e.IsStocked;
            }
        }
    }

    public partial class NRestSiteRoom : Control
    {
        public static NRestSiteRoom Create(RestSiteRoom room)
        {
            var node = new NRestSiteRoom();
            Nodes.Ui.Label(node, "Title", "Rest Site");
            Nodes.Ui.Button(node, "RestButton", "Rest (heal 30% of max HP)", () => RunManager.Instance.Rest());
            return node;
        }
    }
}
