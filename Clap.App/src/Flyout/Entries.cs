using System;
using System.Collections.Generic;

namespace Clap.App.Flyout;

/// <summary>
/// What the flyout shows, in order.
/// </summary>
public abstract record FlyoutEntry;

/// <summary>A greyed heading.</summary>
public sealed record FlyoutHeader(string Title) : FlyoutEntry;

/// <summary>A clickable item.</summary>
public sealed record FlyoutItem(string Id, string Title, Action Invoke, string? Shortcut = null, string? Suffix = null, bool Enabled = true, bool? Checked = null) : FlyoutEntry;

/// <summary>A labelled switch, clicked to turn on or off.</summary>
public sealed record FlyoutCheck(string Id, string Title, bool IsOn, Action<bool> Toggle, string? Suffix = null, Func<bool>? State = null) : FlyoutEntry;

/// <summary>An entry that holds its own list of entries.</summary>
public sealed record FlyoutSubmenu(string Id, string Title, IReadOnlyList<FlyoutEntry> Items, string? Detail = null) : FlyoutEntry;

/// <summary>A line between clumps.</summary>
public sealed record FlyoutSeparator : FlyoutEntry;
