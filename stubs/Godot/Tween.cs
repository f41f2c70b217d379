// Stand-in for Godot's C# API (GodotSharp 4.4.1): Tween and its tweeners (linear interpolation; values really change).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public class Tweener : RefCounted
    {
        internal Tweener() { }
        internal double Duration;
        internal virtual void Start() { }
        /// <summary>Sets the state for <paramref name="time"/> seconds into the step.</summary>
        internal virtual void Update(double time) { }
    }

    public class PropertyTweener : Tweener
    {
        internal GodotObject Target = null!;
        internal NodePath Property = null!;
        internal Variant Final;
        private Variant _initial;

        internal override void Start() { if (IsInstanceValid(Target)) _initial = Target.GetIndexed(Property); }

        internal override void Update(double time)
        {
            if (!IsInstanceValid(Target)) return;
            double w = Duration <= 0 ? 1 : Math.Min(1, time / Duration);
            object? a = _initial.Obj, b = Final.Obj;
            // Only float, double, int, Vector2 and Color are interpolated in this stub. Any other
            // type, such as Vector3, keeps its start value and jumps to the final value only when
            // the step ends, whereas Godot interpolates those types too.
            object? v = (a, b) switch
            {
                (float x, _) => (float)(x + (Convert.ToSingle(b) - x) * w),
                (double x, _) => x + (Convert.ToDouble(b) - x) * w,
                (int x, _) => (int)Math.Round(x + (Convert.ToInt32(b) - x) * w),
                (Vector2 x, Vector2 y) => x + (y - x) * (float)w,
                (Color x, Color y) => x.Lerp(y, (float)w),
                _ => w >= 1 ? b : a,
            };
            Target.SetIndexed(Property, Variant.FromObject(v));
        }
    }

    /// <summary>Runs its tweeners one after another (all at once with SetParallel), then emits finished and is done.
    /// A tween made by Node.CreateTween follows that node: it waits while the node can't process and dies with it.</summary>
    public class Tween : RefCounted
    {
        public new class SignalName : RefCounted.SignalName
        {
            public static readonly StringName Finished = "finished";
        }
        public event Action Finished { add => Connect(SignalName.Finished, Callable.From(value)); remove => Disconnect(SignalName.Finished, Callable.From(value)); }

        private readonly List<List<Tweener>> _steps = new();
        private bool _parallel, _started, _killed;
        private int _current;
        private double _stepTime;
        internal Node? Bound;

        private T Append<T>(T tweener) where T : Tweener
        {
            if (_started) GD.PushError("Tween was already started, can't append tweeners.");
            if (_steps.Count == 0 || !_parallel) _steps.Add(new List<Tweener>());
            _steps[^1].Add(tweener);
            return tweener;
        }

        public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
            => Append(new PropertyTweener { Target = @object, Property = property, Final = finalVal, Duration = duration });
        public Tween SetParallel(bool parallel = true) { _parallel = parallel; return this; }
        public void Kill() => _killed = true;
        public bool IsRunning() => !_killed;
        public bool IsValid() => !_killed;

        /// <summary>Advances the tween; false when it is over and leaves the tree's list.</summary>
        internal bool Advance(double delta, bool treePaused)
        {
            if (_killed) return false;
            if (_steps.Count == 0) { GD.PushError("Tween without commands, aborting."); return false; }
            if (Bound != null)
            {
                if (!IsInstanceValid(Bound)) return false;
                if (!Bound.CanProcess()) return true;
            }
            else if (treePaused) return true;
            if (!_started) { _started = true; StartStep(); }
            double rem = delta;
            while (_current < _steps.Count)
            {
                var step = _steps[_current];
                _stepTime += rem;
                double total = step.Max(t => t.Duration);
                foreach (var t in step) t.Update(Math.Min(_stepTime, t.Duration));
                if (_killed) return false;
                if (_stepTime < total) return true;
                rem = _stepTime - total;
                _stepTime = 0;
                if (++_current < _steps.Count) StartStep();
            }
            _killed = true;
            EmitSignal(SignalName.Finished);
            return false;
        }

        private void StartStep() { foreach (var t in _steps[_current]) t.Start(); }
    }
}
