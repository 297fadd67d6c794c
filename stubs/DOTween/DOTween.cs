// Stand-in for the DOTween tween library (DG.Tweening): tweens advanced by the engine's frames,
// with delay, ease, OnComplete and Complete.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T value);

    public enum Ease
    {
        Linear,
        InQuad
    }

    public class Tween
    {
        internal float duration;
        internal float delay;
        /// <summary>
        /// The default here is Linear, the enum's first value, whereas DOTween's default ease is
        /// OutQuad.
        /// </summary>
        internal Ease ease;
        internal TweenCallback onComplete;
        internal Action start;
        internal Action<float> apply;
        private float elapsed;
        private bool started;
        private bool complete;

        internal Tween(float duration)
        {
            this.duration = duration;
            DOTween.Add(this);
        }

        public bool IsPlaying() => !complete;

        public void Complete() => Complete(true);

        public void Complete(bool withCallbacks)
        {
            if (complete)
            {
                return;
            }
            Apply(1f);
            complete = true;
            onComplete?.Invoke();
        }

        private void Apply(float progress)
        {
            if (!started)
            {
                started = true;
                start?.Invoke();
            }
            apply?.Invoke(ease == Ease.InQuad ? progress * progress : progress);
        }

        internal bool Update(float deltaTime)
        {
            if (!complete)
            {
                elapsed += deltaTime;
                if (elapsed >= delay + duration)
                {
                    Complete();
                }
                else if (elapsed >= delay)
                {
                    Apply((elapsed - delay) / duration);
                }
            }
            return complete;
        }
    }

    public class Tweener : Tween
    {
        internal Tweener(float duration) : base(duration)
        {
        }
    }

    public class Sequence : Tween
    {
        internal Sequence() : base(0f)
        {
        }

        public Sequence AppendInterval(float interval)
        {
            duration += interval;
            return this;
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }

        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.ease = ease;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            t.delay = delay;
            return t;
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration) =>
            To(duration, () => target.position, v => target.position = v, endValue);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            To(duration, () => target.localScale, v => target.localScale = v, endValue);

        public static Tweener DOScale(this Transform target, float endValue, float duration) =>
            DOScale(target, Vector3.one * endValue, duration);

        private static Tweener To(float duration, Func<Vector3> get, Action<Vector3> set, Vector3 endValue)
        {
            var from = default(Vector3);
            var t = new Tweener(duration);
            t.start = () => from = get();
            t.apply = p => set(Vector3.LerpUnclamped(from, endValue, p));
            return t;
        }
    }

    public static class DOTween
    {
        private static readonly List<Tween> active = new List<Tween>();
        private static DOTweenComponent updater;

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            var from = 0f;
            var t = new Tweener(duration);
            t.start = () => from = getter();
            t.apply = p => setter(from + (endValue - from) * p);
            return t;
        }

        public static Sequence Sequence() => new Sequence();

        internal static void Add(Tween t)
        {
            if (!updater)
            {
                // As the library does, tweens are driven by a component of its own.
                active.Clear();
                updater = new GameObject("[DOTween]").AddComponent<DOTweenComponent>();
            }
            active.Add(t);
        }

        private class DOTweenComponent : MonoBehaviour
        {
            private void Update()
            {
                foreach (var t in active.ToArray())
                {
                    if (t.Update(Time.deltaTime))
                    {
                        active.Remove(t);
                    }
                }
            }
        }
    }
}
