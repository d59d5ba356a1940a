using System;
using System.Collections.Generic;

namespace Clap.Core;

/// <summary>
/// Clap's own screen surfaces, and whether any is up right now.
///
/// A surface that is shown holds a <see cref="Hold"/>; while any hold is held the
/// UI counts as up. Changes are pushed to the observers, so showing a surface does
/// not wait for the next press.
/// </summary>
public sealed class OwnUI
{
    /// <summary>
    /// Observers are never removed, and each is called on every change.
    /// </summary>
    private readonly List<Action<bool>> observers = new List<Action<bool>>();
    private int holds;

    /// <summary>
    /// True while at least one hold is outstanding, despite the name.
    /// </summary>
    public bool IsHidden => holds > 0;

    /// <summary>
    /// A surface's hold on the screen - released once; a second release does nothing.
    /// </summary>
    public sealed class Hold
    {
        private readonly OwnUI owner;
        private bool released;

        internal Hold(OwnUI owner) { this.owner = owner; }

        public void Release()
        {
            if (released) return;
            released = true;
            // The first-release guard keeps the count from dropping twice for a single hold.
            owner.holds--;
            // Observers are told only on the transition to zero holds, not on every release.
            if (owner.holds == 0) owner.Changed();
        }
    }

    public Hold Hide()
    {
        // Observers are told only when the first hold appears; later holds change nothing they
        // see.
        holds++;
        if (holds == 1) Changed();
        return new Hold(this);
    }

    /// <summary>
    /// Tells the observer right away whether the UI is currently up, then again
    /// whenever that changes - so the shortcut monitor always reads current state.
    /// </summary>
    public void Observe(Action<bool> update)
    {
        observers.Add(update);
        // The observer gets the current value at once, so it never waits for the next transition.
        update(IsHidden);
    }

    private void Changed()
    {
        foreach (var update in observers)
            update(IsHidden);
    }
}
