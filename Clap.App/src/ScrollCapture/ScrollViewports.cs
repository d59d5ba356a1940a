using System.Collections.Generic;
using Clap.Core;
using Clap.Overlay.Selection;

namespace Clap.App.ScrollCapture
{
    /// <summary>Find a Clap.Overlay.Selection.IViewportFinder for finding the scroll viewport we want
    ///          the text from on-screen.
    ///          
    ///          When a suspended app has just been woken, the lookup answers "not yet" for a
    ///          while, so the caller asks again instead of moving on.
    ///          </summary>
    public sealed class ScrollViewports: IViewportFinder
    {
        private readonly ViewportFinder _finder;

        /// <summary>So we can wake the app outside of the synchronous find.</summary>
        [System.ThreadStatic]
        private static WindowChoice _asking = null;

        /// <summary>Ask Clap.Overlay.Selection.ViewportFinder to look at current selection, and
        ///          only returns one if it <i>might</i> be a viewport for scrolling.</summary>
        public ScrollViewports()
        {
            _finder = new ViewportFinder
            {
                CheckScroll = (object element, CGRect rect) =>
                {
                    // The lambda runs synchronously inside _finder.Find on this thread, so the
                    // thread-static holds the window passed to Find; called outside Find it sees
                    // null and answers null.
                    WindowChoice w = _asking;
                    return w is null ? null :
                        ScrollTarget.Check(element, rect, w, this, () =>
                            {
                                // Woken is static and shared by every instance and thread, so each
                                // read and write takes the lock.
                                lock (Woken)
                                    Woken.TryAdd(w.Hwnd, System.Environment.TickCount64);
                            });
                },
            };
        }

        /// <summary>After we've woken a suspended app, we ask again for this long.</summary>
        public static readonly System.TimeSpan WakingTime = System.TimeSpan.FromSeconds(3);

        /// <summary>When each window was first woken, so that we give it a little grace.</summary>
        private static readonly Dictionary<nint, long> Woken = new Dictionary<nint, long>();

        /// <summary>Ask and <c>Clap.Overlay.Selection.ViewportFinder</c> to look around the
        ///          pointer, and tell us if we're interested.</summary>
        /// <returns>Same</returns>
        /// <param name="point">Where the pointer is, to help us find this elusive animal, a
        ///          viewport in which to scroll</param>
        /// <param name="window">The window at that point</param>
        public ViewportLookup Find(CGPoint point, WindowChoice window)
        {
            // Set before the find, because CheckScroll reads it while the find runs.
            _asking = window;
            try
            {
                ViewportLookup lookup = _finder.Find(point, window);
                if (lookup is ViewportLookup.Found found
                     && found.Scroll is ViewportScroll.Problem problem
                     && problem.Message == ScrollTargetProblemExtensions.Message(ScrollTargetProblem.NoScrollArea))
                    // Waking takes some seconds.
                    lock (Woken)
                    {
                        // Only the first wake of a window is kept, since TryAdd won't overwrite,
                        // so the grace runs three seconds from then, e.g. woken at tick 10000,
                        // asks until 12999 get NotYet and from 13000 the no-scroll-area problem is
                        // returned.
                        if (Woken.TryGetValue(window.Hwnd, out long waking)
                                && System.Environment.TickCount64 - waking < WakingTime.TotalMilliseconds)
                            return new ViewportLookup.NotYet(); // Ask again shortly
                    }

                // Any other result, or a no-scroll-area problem past its grace, goes back as it came.
                return lookup;
            }
            finally
            {
                // Cleared even when the find throws, so a later call on this thread can't check
                // against a stale window.
                _asking = null;
            }
        }

        /// <summary>Only call after calling Find !</summary>
        public void RestoreApps()
        {
            _finder.RestoreApps();
        }
    }
}
