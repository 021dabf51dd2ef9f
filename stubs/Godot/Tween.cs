// Stand-in for Godot 3's Tween node: property, method and callback entries with delay, duration
// and the standard easing equations of each transition and ease type. An entry's clock starts
// when it is added to an active tween, or at Start; once every entry is done they are dropped and
// the tween is no longer active.
using System;
using System.Collections.Generic;

namespace Godot
{
    public class Tween : Node
    {
        public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back }
        public enum EaseType { In, Out, InOut, OutIn }

        private class Entry
        {
            public Object target;
            public string member;
            public bool isProperty, isCallback;
            public object from, to;
            public object[] args;
            public float duration, delay, elapsed;
            public TransitionType trans;
            public EaseType ease;
            public bool finished;
        }

        private readonly List<Entry> entries = new List<Entry>();
        private bool active;

        public float PlaybackSpeed { get; set; } = 1;

        public bool IsActive() => active;
        public void SetActive(bool value) => active = value;
        public bool Start() { active = true; return true; }
        public bool StopAll() { active = false; return true; }
        public bool RemoveAll() { active = false; entries.Clear(); return true; }

        public bool InterpolateProperty(Object @object, NodePath property, object initialVal, object finalVal, float duration,
            TransitionType transType = TransitionType.Linear, EaseType easeType = EaseType.InOut, float delay = 0)
        {
            entries.Add(new Entry { target = @object, member = property, isProperty = true, from = Real(initialVal), to = Real(finalVal),
                duration = duration, delay = delay, trans = transType, ease = easeType });
            return true;
        }

        public bool InterpolateMethod(Object @object, string method, object initialVal, object finalVal, float duration,
            TransitionType transType = TransitionType.Linear, EaseType easeType = EaseType.InOut, float delay = 0)
        {
            entries.Add(new Entry { target = @object, member = method, from = Real(initialVal), to = Real(finalVal),
                duration = duration, delay = delay, trans = transType, ease = easeType });
            return true;
        }

        /// <summary>Trailing null arguments are dropped, as Godot treats them as absent.</summary>
        public bool InterpolateCallback(Object @object, float duration, string callback, object arg1 = null, object arg2 = null,
            object arg3 = null, object arg4 = null, object arg5 = null, object arg6 = null, object arg7 = null, object arg8 = null)
        {
            var args = new List<object> { arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8 };
            while (args.Count > 0 && args[args.Count - 1] == null) args.RemoveAt(args.Count - 1);
            entries.Add(new Entry { target = @object, member = callback, isCallback = true, args = args.ToArray(), delay = duration });
            return true;
        }

        /// <summary>Integers are interpolated as reals, as Godot's tween does.</summary>
        private static object Real(object v) => v is int || v is long || v is uint || v is ulong ? Convert.ToSingle(v) : v is double d ? (float)d : v;

        internal override void InternalProcess(float delta)
        {
            if (!active) return;
            float step = delta * PlaybackSpeed;
            foreach (var e in entries.ToArray())
            {
                if (!active) break;
                if (e.finished) continue;
                e.elapsed += step;
                if (e.elapsed < e.delay) continue;
                if (!IsInstanceValid(e.target)) { e.finished = true; continue; }
                if (e.isCallback)
                {
                    e.finished = true;
                    e.target.Call(e.member, e.args);
                    continue;
                }
                float t = Math.Min(e.elapsed - e.delay, e.duration);
                float x = e.duration <= 0 ? 1 : t / e.duration;
                object value = Lerp(e.from, e.to, Ease(e.trans, e.ease, x));
                if (e.isProperty) e.target.Set(e.member, value);
                else e.target.Call(e.member, value);
                if (e.elapsed - e.delay >= e.duration) e.finished = true;
            }
            if (active && entries.TrueForAll(e => e.finished))
            {
                entries.Clear();
                active = false;
                // Only tween_all_completed is emitted; Godot's tween also emits tween_started,
                // tween_step and tween_completed for each entry as it runs.
                EmitSignal("tween_all_completed");
            }
        }

        private static object Lerp(object from, object to, float w)
        {
            switch (from)
            {
                case float a when to is float b: return a + (b - a) * w;
                case Vector2 a when to is Vector2 b: return a + (b - a) * w;
                case Color a when to is Color b: return a.LinearInterpolate(b, w);
                case Vector3 a when to is Vector3 b: return a.LinearInterpolate(b, w);
                // Values of other types stay at their start until the end and then jump, where
                // Godot's tween interpolates more types, such as Rect2.
                default: return w < 1 ? from : to;
            }
        }

        internal static float Ease(TransitionType trans, EaseType ease, float x)
        {
            switch (ease)
            {
                case EaseType.In: return In(trans, x);
                case EaseType.Out: return 1 - In(trans, 1 - x);
                case EaseType.InOut: return x < 0.5f ? In(trans, 2 * x) / 2 : 1 - In(trans, 2 - 2 * x) / 2;
                default: return x < 0.5f ? (1 - In(trans, 1 - 2 * x)) / 2 : 0.5f + In(trans, 2 * x - 1) / 2;
            }
        }

        /// <summary>The ease-in form of each transition; the other eases are built from it.</summary>
        private static float In(TransitionType trans, float x)
        {
            switch (trans)
            {
                case TransitionType.Linear: return x;
                case TransitionType.Sine: return 1 - Mathf.Cos(x * Mathf.Pi / 2);
                case TransitionType.Quad: return x * x;
                case TransitionType.Cubic: return x * x * x;
                case TransitionType.Quart: return x * x * x * x;
                case TransitionType.Quint: return x * x * x * x * x;
                case TransitionType.Expo: return x <= 0 ? 0 : Mathf.Pow(2, 10 * (x - 1));
                case TransitionType.Circ: return 1 - Mathf.Sqrt(1 - x * x);
                case TransitionType.Back:
                    const float s = 1.70158f;
                    return x * x * ((s + 1) * x - s);
                case TransitionType.Elastic:
                    if (x <= 0 || x >= 1) return x;
                    const float p = 0.3f;
                    return -Mathf.Pow(2, 10 * (x - 1)) * Mathf.Sin((x - 1 - p / 4) * (2 * Mathf.Pi) / p);
                case TransitionType.Bounce: return 1 - BounceOut(1 - x);
                default: return x;
            }
        }

        private static float BounceOut(float x)
        {
            if (x < 1 / 2.75f) return 7.5625f * x * x;
            if (x < 2 / 2.75f) { x -= 1.5f / 2.75f; return 7.5625f * x * x + 0.75f; }
            if (x < 2.5f / 2.75f) { x -= 2.25f / 2.75f; return 7.5625f * x * x + 0.9375f; }
            x -= 2.625f / 2.75f;
            return 7.5625f * x * x + 0.984375f;
        }
    }
}
