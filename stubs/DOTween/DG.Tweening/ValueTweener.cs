// Stand-in of DOTween's typed tweener: reads the start through a getter and writes each eased value through a setter.
using System;

namespace DG.Tweening
{
    internal sealed class ValueTweener<T> : Tweener
    {
        private readonly Func<T> _getter;
        private readonly Action<T> _setter;
        private readonly Func<T, float, T> _valueAt;
        private T _start;

        // valueAt gives the value for the start value and the eased progress.
        internal ValueTweener(Func<T> getter, Action<T> setter, Func<T, float, T> valueAt, float duration, object target)
        {
            _getter = getter;
            _setter = setter;
            _valueAt = valueAt;
            this.duration = duration;
            this.target = target;
            TweenManager.Add(this);
        }

        internal override void Startup()
        {
            _start = _getter();
        }

        internal override void Render(float pos, int loop)
        {
            _setter(_valueAt(_start, EasedProgress(pos)));
        }
    }
}
