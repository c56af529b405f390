/*
 * Wraps a plain Action as an Android animator listener: the action runs when an animation ends,
 * and start, repeat and cancel events are ignored.
 */
using Android.Animation;
using System;

namespace TallaLio.Android
{
    /// <summary>
    /// Inherits Java.Lang.Object because a Java interface can only be implemented by a Java-backed
    /// object.
    /// </summary>
    public class CustomAnimatorListener : Java.Lang.Object, Animator.IAnimatorListener
    {
        private Action callback;

        public CustomAnimatorListener(Action onAnimationEnd)
        {
            callback = onAnimationEnd;
        }

        public void OnAnimationEnd(Animator animation)
        {
            // Invoke callback when animation ends
            callback?.Invoke();
        }

        public void OnAnimationStart(Animator animation)
        {
            // Do nothing
        }

        public void OnAnimationRepeat(Animator animation)
        {
            // Do nothing
        }

        public void OnAnimationCancel(Animator animation)
        {
            // Do nothing
        }
    }

}
