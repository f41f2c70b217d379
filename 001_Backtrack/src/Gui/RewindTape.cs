/*
 * Records a downscaled copy of the game screen during combat into a 160-layer GPU texture array,
 * so undo and redo can play recent moments back. Each frame the root viewport's texture is drawn
 * through a small SubViewport, and the result is copied into one layer on the render thread. Every
 * shot is tagged with the live turn's event count. Record adds shots at 15fps while that count
 * changes, and once it has settled it refreshes the latest shot in place. Reel and Ahead pick
 * layers for playback and mark a rewind as running; Rewound then moves frames between _frames and
 * _future to match the point the undo or redo reached.
 */
namespace Backtrack.Gui;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.Screens.Capstones;
using MegaCrit.Sts2.Core.Nodes.Screens.Overlays;

/// <summary>
/// Keeps the last moments of the screen during a fight, for playing them backwards on undo.
/// </summary>
public sealed partial class RewindTape : Node
{
	internal const int Width = 480;
	internal const int Height = 270;

	/// <summary>
	/// At 15fps, 160 layers hold about 10.7 seconds of changing screen. Settled stretches refresh a
	/// single layer, so they use no extra layers.
	/// </summary>
	private const int Layers = 160;
	// 15fps -- enough to see what happened.
	internal const double FrameSeconds = 1.0 / 15.0;
	// Once the event count has stood still this long, the latest frame is refreshed in place
	// instead of new frames being added.
	private const double SettleSeconds = 0.8;
	/// <summary>
	/// Idle frames are recopied at most four times a second.
	/// </summary>
	private const double IdleRefreshSeconds = 0.25;

	private const string Shrink = """

		shader_type canvas_item;
		void fragment() {
		    vec3 sum = vec3(0.0);
		    for (int x = 0; x < 4; x++) {
		        for (int y = 0; y < 4; y++) {
		            sum += texture(TEXTURE, UV + (vec2(float(x), float(y)) - 1.5) * 0.25 * SCREEN_PIXEL_SIZE).rgb;
		        }
		    }
		    COLOR = vec4(sum / 16.0, 1.0);
		}
		""";

	/// <summary>
	/// Set in _Ready, so the static members return null or do nothing until the node has joined the
	/// tree.
	/// </summary>
	private static RewindTape? _instance;

	private SubViewport _view = null!;
	/// <summary>
	/// The event count the last undo or redo landed on. int.MaxValue means none, so the check in
	/// Record can never fire.
	/// </summary>
	private int _putBackTo = int.MaxValue;
	/// <summary>
	/// True from Reel or Ahead until Rewound runs or Rewinder stops being busy. While it is set,
	/// fight setup does not wipe the tape.
	/// </summary>
	private bool _rewinding;

	private Rid _stack;
	private Texture2DArrayRD? _texture;
	/// <summary>
	/// Keeps CreateStack from queuing a second render-thread job while the first is pending.
	/// </summary>
	private bool _creating;

	/// <summary>
	/// Starting at MaxValue makes the first check pass at once, and adding delta keeps it at
	/// MaxValue.
	/// </summary>
	private double _sinceFrame = double.MaxValue;
	private int _lastEvents = -1;
	private double _sinceBusy;

	// Also set from the render thread, which is why they are `volatile`.
	private volatile bool _broken;
	private volatile bool _failed;

	/// <summary>
	/// Adds the tape to the scene tree and clears it whenever a fight is set up.
	/// </summary>
	internal static void Install()
	{
		var node = new RewindTape { Name = "BacktrackRewindTape" };
		((SceneTree)Engine.GetMainLoop()).Root.CallDeferred(Node.MethodName.AddChild, node);
		CombatManager.Instance.CombatSetUp += _ =>
		{
			// Only the bookkeeping is cleared. The GPU array and its layers are reused, and
			// resetting _failed gives copying a new chance each fight.
			if (_instance is { _rewinding: false } tape)
			{
				tape._frames.Clear();
				tape._future.Clear();
				tape._putBackTo = int.MaxValue;
				tape._failed = false;
			}
		};
	}

	public override void _Ready()
	{
		_instance = this;

		// The SubViewport starts with updates disabled; Record enables them only while recording
		// is live.
		_view = new SubViewport
		{
			Name = "Screen",
			Size = new Vector2I(Width, Height),
			TransparentBg = false,
			Disable3D = true,
			GuiDisableInput = true,
			RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
		};

		_view.AddChild(new TextureRect
		{
			Texture = GetTree().Root.GetTexture(),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			Size = new Vector2(Width, Height),
			// Averages a 4x4 block of the screen for each pixel, so shrinking it does not alias.
			Material = new ShaderMaterial
			{
				Shader = new Shader
				{
					Code = Shrink,
				},
			},
		});

		AddChild(_view);
	}

	/// <summary>
	/// The layers to play back, newest first, to undo down to `events` events, or null if there
	/// are none.
	/// </summary>
	internal static List<int>? Reel(int events)
	{
		// Walks from newest to oldest, skipping Gone frames, and stops after including the first
		// frame at or below `events`, so the last layer shows the target state. Example: kept
		// frames with counts 3, 5, 8 and Reel(4) give the layers of 8, 5 and 3. If no frame is
		// that low, every kept frame is returned.
		if (_instance is not { _texture: not null } tape) return null;
		tape._rewinding = true;
		var layers = new List<int>();
		for (var time = tape._frames.Count - 1; time >= 0; time--)
		{
			Frame frame = tape._frames[time];
			if (frame.Gone)
			{
				continue;
			}
			layers.Add(frame.Layer);
			if (frame.Events <= events)
			{
				break;
			}
		}
		if (layers.Count <= 0)
		{
			return null;
		}
		return layers;
	}

	/// <summary>
	/// The layers to play through to redo up to `events` events, or null if there are none.
	/// </summary>
	internal static List<int>? Ahead(int events)
	{
		if (_instance is not { _texture: not null } tape) return null;
		tape._rewinding = true;
		// _future holds frames oldest first, so the layers play forward. If none qualify, the
		// current head is used, so playback still has one frame.
		var layers = tape._future.Where(f => f.Events <= events).Select(f => f.Layer).ToList();
		if (layers.Count == 0 && tape._frames.LastOrDefault(f => !f.Gone) is { } head)
		{
			layers.Add(head.Layer);
		}
		if (layers.Count <= 0)
		{
			return null;
		}
		return layers;
	}

	/// <summary>
	/// Gone frames never left _frames. Frames reached again are removed and re-added at the end in
	/// their order, so the tape stays chronological. Setting _sinceBusy to SettleSeconds lets an
	/// unchanged, waiting turn count as settled at once.
	/// </summary>
	internal static void Rewound(int events)
	{
		if (_instance is not { } tape)
		{
			return;
		}
		tape._rewinding = false;
		// Frames put back that are now reached again return to the tape.
		List<Frame> back = tape._future.Where(f => f.Events <= events).ToList();
		foreach (Frame frame in back)
		{
			frame.Gone = false;
			tape._frames.Remove(frame);
		}
		tape._frames.AddRange(back);
		tape._future.RemoveAll(f => f.Events <= events);
		// Frames past the new point are kept for redoing.
		List<Frame> ahead = tape._frames.Where(f => !f.Gone && f.Events > events).ToList();
		ahead.ForEach(f => f.Gone = true);
		tape._future.InsertRange(0, ahead);
		tape._putBackTo = events;
		tape._lastEvents = events;
		tape._sinceBusy = SettleSeconds;
	}

	public override void _Process(double delta)
	{
		try
		{
			Record(delta);
		}
		catch (Exception ex)
		{
			Log.Warn($"[Backtrack] Stopped recording the screen for undo: {ex.Message}");
			_broken = true;
			_view.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
		}
	}

	private void Record(double delta)
	{
		// Clears the flag even when Rewound was never called.
		if (!Rewinder.Busy)
		{
			_rewinding = false;
		}
		bool live =
			!_broken &&
			!_failed &&
			BacktrackConfig.Current.RewindEffect &&
			CombatManager.Instance.IsInProgress &&
			!Rewinder.Busy &&
			!TurnHistory.Suspended &&
			!ReplayViewer.Active &&
			!Curtain.Visible &&
			NGame.Instance?.Transition?.InTransition != true &&
			Uncovered();
		// The SubViewport renders only while live, so nothing is drawn or copied otherwise.
		_view.RenderTargetUpdateMode = live ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
		if (!live)
		{
			// So the first frame after recording resumes is taken at once.
			_sinceFrame = double.MaxValue;
			return;
		}
		// The array is created asynchronously, so no frames are kept until Created has run.
		if (_texture is null)
		{
			if (!_creating) CreateStack();
			return;
		}

		// How many events the live turn has so far, or -1 if there is none.
		int events = TurnHistory.LiveReplay()?.events.Count ?? -1;
		// Going on past the point an undo put back to drops the frames kept for redoing.
		if (events > _putBackTo)
		{
			// Gone frames stay in _frames: Reel skips them, and their layers are recycled later.
			_future.Clear();
			_putBackTo = int.MaxValue;
		}

		// How long the event count has stood still while waiting on the players.
		_sinceBusy = events == _lastEvents && TurnHistory.WaitingForPlayers() ? _sinceBusy + delta : 0;
		_lastEvents = events;
		_sinceFrame += delta;

		bool settling = _sinceBusy < SettleSeconds;
		Frame? latest = _frames.Count > 0 ? _frames[^1] : null;
		// Nothing has changed: refresh the latest frame in place.
		if (!settling && latest is { Idle: true, Gone: false } && latest.Events == events)
		{
			if (_sinceFrame >= IdleRefreshSeconds)
			{
				Copy(latest.Layer);
			}
			return;
		}
		if (_sinceFrame < FrameSeconds)
		{
			return;
		}

		Frame frame;
		// When full, the oldest frame's layer is recycled like a ring buffer. It is also dropped
		// from _future in case it was kept for redoing.
		if (_frames.Count >= Layers)
		{
			frame = _frames[0];
			_frames.RemoveAt(0);
			_future.Remove(frame);
		}
		else
		{
			// Layer indices 0 to 159 are handed out once and stay with their Frame.
			frame = new Frame { Layer = _frames.Count };
		}
		frame.Events = events;
		// The first frame taken after settling is Idle; later ticks refresh it in place.
		frame.Idle = !settling;
		frame.Gone = false;
		_frames.Add(frame);
		Copy(frame.Layer);
	}

	private static bool Uncovered() =>
		NModalContainer.Instance?.OpenModal is null &&
		NOverlayStack.Instance?.Peek() is null &&
		NCapstoneContainer.Instance?.InUse != true;

	private void CreateStack()
	{
		// Not every renderer has a RenderingDevice; the effect is simply off there.
		if (RenderingServer.GetRenderingDevice() is null)
		{
			Log.Info("[Backtrack] No rewind on undo with this renderer");
			_broken = true;
			return;
		}
		// This stays invalid until the SubViewport has rendered once.
		Rid source = RenderingServer.TextureGetRdTexture(_view.GetTexture().GetRid());
		if (!source.IsValid)
		{
			// Not created yet: asked again next frame.
			return;
		}
		// Stays set after a failure; _broken then stops recording anyway.
		_creating = true;
		RenderingServer.CallOnRenderThread(Callable.From(() =>
		{
			try
			{
				RenderingDevice? device = RenderingServer.GetRenderingDevice();
				if (device?.TextureGetFormat(source) is not { } format)
				{
					throw new InvalidOperationException("no graphics device or screen texture");
				}
				// The layers take the screen texture's own format, so frames copy straight in.
				Rid stack = device.TextureCreate(new RDTextureFormat
				{
					Width = (uint)Width,
					Height = (uint)Height,
					Depth = 1,
					ArrayLayers = (uint)Layers,
					Mipmaps = 1,
					TextureType = RenderingDevice.TextureType.Type2DArray,
					Format = format.Format,
					UsageBits =
						RenderingDevice.TextureUsageBits.CanCopyToBit |
						RenderingDevice.TextureUsageBits.SamplingBit,
				}, new RDTextureView());
				if (!stack.IsValid)
				{
					throw new InvalidOperationException($"no {format.Format} texture array");
				}
				// The new RID is handed back to the main thread, where the fields are set.
				Callable.From(() => Created(stack)).CallDeferred();
			}
			catch (Exception ex)
			{
				Log.Warn($"[Backtrack] Can't record the screen for undo: {ex.Message}");
				_broken = true;
			}
		}));
	}

	/// <summary>
	/// Runs on the main thread. From then on Record starts copying frames and Texture stops being
	/// null.
	/// </summary>
	private void Created(Rid stack)
	{
		_stack = stack;
		_texture = new Texture2DArrayRD { TextureRdRid = stack };
		Log.Info($"[Backtrack] Recording the screen for undo ({Width}x{Height}, {Layers} frames)");
	}

	private void Copy(int layer)
	{
		// Copy copies the values into locals before queuing, so the render-thread callback uses
		// them as they were when Copy ran.
		_sinceFrame = 0;
		Rid source = RenderingServer.TextureGetRdTexture(_view.GetTexture().GetRid());
		Rid stack = _stack;
		RenderingServer.CallOnRenderThread(Callable.From(() =>
		{
			// Unavailable when there is no graphics device.
			Error e = RenderingServer.GetRenderingDevice()?.TextureCopy(
				source, stack, Vector3.Zero, Vector3.Zero, new Vector3(Width, Height, 1),
				0, 0, 0, (uint)layer) ?? Error.Unavailable;
			// The check on _failed makes a run of failures log only once.
			if (e != Error.Ok && !_failed)
			{
				_failed = true;
				Log.Warn($"[Backtrack] Can't record the screen for undo until the next fight: copying a frame gave {e}");
			}
		}));
	}

	/// <summary>
	/// The recorded frames, oldest first.
	/// </summary>
	private readonly List<Frame> _frames = new();
	/// <summary>
	/// Frames put back by the last undo, kept for redoing.
	/// </summary>
	private readonly List<Frame> _future = new();

	/// <summary>
	/// Layer is the fixed array index, and Events is the count when the shot was taken. Idle frames
	/// are refreshed in place. Gone frames lie past the current undo point: Reel skips them and
	/// _future keeps them for redo.
	/// </summary>
	private sealed class Frame
	{
		public int Layer;
		public int Events;
		public bool Idle;
		public bool Gone;
	}

	/// <summary>
	/// A one-line description of the tape, for debugging.
	/// </summary>
	internal static string Status => _instance is { } t
		? "frames=" + t._frames.Count + " kept=" + t._frames.Count(f => !f.Gone) +
			" idle=" + t._frames.Count(f => f.Idle) + " ready=" + (t._texture is not null) +
			" broken=" + t._broken + " failed=" + t._failed +
			" recording=" + (t._view.RenderTargetUpdateMode == SubViewport.UpdateMode.Always) +
			" events=[" + string.Join(",", t._frames.Select(f =>
				f.Layer + ":" + f.Events + (f.Idle ? "i" : "") + (f.Gone ? "x" : ""))) + "]"
		: "no tape";

	internal static Texture2DArrayRD? Texture => _instance?._texture;
}
