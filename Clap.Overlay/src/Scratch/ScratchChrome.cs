using Clap.Core;
using Clap.Overlay.Drawer;
using Clap.Platform;
using Vortice.DirectWrite;
using Color4 = Vortice.Mathematics.Color4;

namespace Clap.Overlay.Scratch;

/// The editing surfaces around the board: colours, sizes, undo and redo, zoom and Back to the
/// Sketch, Copy, Save, More, and Close. The same chrome serves the scratch pad and the editor.
public sealed class ScratchChrome
{
	public const double DockHeight = 48;
	public const double Button = 36;
	public const double Margin = 16;
	public const double BarHeight = 40;
	public const double BarButton = 28;
	public const double PillHeight = 40;

	/// The redact button's name, which says what it hides.
	public const string RedactTitle = "Hide Emails, Keys and Numbers";

	private readonly ScratchBoard _board;

	// The overlay holds the chrome; the hint and the pills are on the pad only.
	public PadView Overlay { get; } = new() { PassesThrough = true, Label = "Scratch Pad" };
	public PadSurface Dock { get; } = new(24) { Label = "Scratch Pad tools", Role = "toolbar" };
	public PadSurface StyleBar { get; } = new(20) { Label = "Style", Role = "toolbar" };
	public PadSurface History { get; } = new(20) { Label = "History", Role = "group" };
	public PadSurface ZoomPill { get; } = new(20) { Label = "Zoom", Role = "group" };
	public Dictionary<ScratchTool, PadIconButton> ToolButtons { get; } = [];
	public PadIconButton ShapeButton => GroupButton("Shapes")!;
	public PadIconButton? GroupButton(string name)
		=> _groups.FirstOrDefault(g => g.Name == name)?.Button;
	private readonly List<ToolGroup> _groups = [];
	private readonly Dictionary<string, ScratchTool> _groupLast = [];
	private sealed record ToolGroup(string Name, ScratchTool[] Tools, PadIconButton Button);
	public PadIconButton? CropButton { get; private set; }
	public PadIconButton? RedactButton { get; private set; }
	public PadToast Toast { get; } = new();
	public PadTooltip Tooltip { get; } = new();
	private readonly List<PadSwatch> _swatches = [];
	private PadSwatch? _customSwatch;
	private readonly List<PadIconButton> _sizeButtons = [];
	public ScratchChrome.Kind DockKind { get; }
	public enum Kind { Pad, Editor }

	// The hint is Pad-only.
	public PadView Hint { get; } = new() { PassesThrough = true, Label = "Hint" };
	private bool _hintShown;
	private readonly PadLabel _hintTitle = new("Draw anything.", Draw.Format(22, weight: FontWeight.SemiBold))
	{
		DarkColor = PadColors.White(0.42), LightColor = PadColors.Black(0.38),
	};
	private readonly PadLabel _hintDetail = new("Ctrl+C copies it for your agent  ·  Esc puts it away", Draw.Format(13, weight: FontWeight.Medium))
	{
		DarkColor = PadColors.White(0.30), LightColor = PadColors.Black(0.28),
	};
	private ValueTuple<CGRect, double> _hintArea;
	public PadView Shelf { get; } = new() { PassesThrough = true, Label = "Scratch Pad", Role = "group" };
	public PadIconButton UndoButton { get; private set; } = null!;
	public PadIconButton RedoButton { get; private set; } = null!;
	public PadTextButton ZoomLabel { get; private set; } = null!;
	public PadIconButton Recenter { get; private set; } = null!;
	public double? ShelfReveal { get; set; }
	public ShelfButton CopyButton { get; private set; } = null!;
	public ShelfButton SaveButton { get; private set; } = null!;
	public ShelfButton MoreButton { get; private set; } = null!;
	public ShelfButton CloseButton { get; private set; } = null!;

	public ScratchChrome(ScratchBoard board, Kind kind = Kind.Pad)
	{
		_board = board;
		DockKind = kind;
		if (kind == Kind.Editor)
		{
			Overlay.Label = "Editor";
			Dock.Label = "Tools";
		}
		BuildDock();
		BuildPills();
		BuildHint();
		BuildShelf();
		StyleBar.SetAlpha(0);
		StyleBar.Hidden = true;
		foreach (var v in kind == Kind.Pad
			? new PadView[] { Hint, StyleBar, Dock, History, ZoomPill, Toast, Tooltip }
			: new PadView[] { StyleBar, Dock, Toast, Tooltip })
			Overlay.Add(v);
	}

	/// What goes in the dock, row by row, with a divider between rows.
	private abstract record DockEntry
	{
		public sealed record Tool(ScratchTool T) : DockEntry;
		public sealed record Group(string Name, ScratchTool[] Tools) : DockEntry;
		public sealed record Crop : DockEntry;
		public sealed record Redact : DockEntry;
	}

	/// The pad gets the drawing tools; the editor gets the markup tools the board offers,
	/// with Crop and Redact where the board offers them.
	private List<List<DockEntry>> LayoutPlan()
	{
		if (DockKind == Kind.Pad)
			return
			[
				[new DockEntry.Tool(ScratchTool.Select), new DockEntry.Tool(ScratchTool.Hand)],
				[new DockEntry.Tool(ScratchTool.Pen), new DockEntry.Tool(ScratchTool.Marker), new DockEntry.Tool(ScratchTool.Eraser)],
				[new DockEntry.Group("Shapes", ScratchTools.Shapes), new DockEntry.Tool(ScratchTool.Line),
					new DockEntry.Tool(ScratchTool.Arrow), new DockEntry.Tool(ScratchTool.Text),
					new DockEntry.Tool(ScratchTool.Sticky), new DockEntry.Tool(ScratchTool.Laser)],
			];
		// Only the editor plan is filtered, so a tool the board lacks never gets a button there; a
		// Crop or Redact entry is kept as long as its row is.
		var offered = _board.Tools.ToHashSet();
		List<List<DockEntry>> plan =
		[
			[new DockEntry.Tool(ScratchTool.Select)],
			[new DockEntry.Tool(ScratchTool.Arrow),
				new DockEntry.Group("Shapes", [.. ScratchTools.Shapes, ScratchTool.Line]),
				new DockEntry.Group("Pens", [ScratchTool.Pen, ScratchTool.Marker, ScratchTool.Eraser]),
				new DockEntry.Tool(ScratchTool.Text), new DockEntry.Tool(ScratchTool.Step)],
			[new DockEntry.Tool(ScratchTool.Highlight), new DockEntry.Tool(ScratchTool.Spotlight),
				new DockEntry.Group("Redact", [ScratchTool.Pixelate, ScratchTool.Blur]),
				new DockEntry.Tool(ScratchTool.Measure)],
			[.. _board.OffersCrop ? new[] { new DockEntry.Crop() } : [],
				.. _board.OffersRedact ? new[] { new DockEntry.Redact() } : []],
		// What the board doesn't offer drops out: a group keeps what's left of its tools,
		// and a row left empty goes.
		];
		// A group is rebuilt with only its offered tools in their order, so its first tool can
		// change; a group with none left becomes null and OfType drops it.
		return plan
			.Select(entries => entries.Select(e => e switch
			{
				DockEntry.Tool t => offered.Contains(t.T) ? e : null,
				DockEntry.Group g => (DockEntry?)(g.Tools.Where(offered.Contains).ToArray() is { Length: > 0 } left
					? new DockEntry.Group(g.Name, left) : null),
				_ => e,
			})
			.OfType<DockEntry>().ToList())
			.Where(l => l.Count > 0)
			.ToList();
	}

	// The tool's key, upper-cased, or none. Colours have none.
	private string? KeyText(ScratchTool t) => _board.Key(t) is { } k ? char.ToUpperInvariant(k).ToString() : null;

	private ScratchColor Shown(ScratchColor c, bool dark) => _board.ExactInk ? c : c.Shown(dark);

	/// <summary>
	/// The active tool wins, then for Shapes the board's last shape, then what Refresh remembered,
	/// and only failing all three the group's first tool.
	/// </summary>
	private ScratchTool LastOf(string name, ScratchTool[] tools)
	{
		// Tools holds at least one entry, because LayoutPlan drops any group left empty, so
		// tools[0] below is always present.
		if (tools.Contains(_board.Tool)) return _board.Tool;
		if (name == "Shapes" && tools.Contains(_board.LastShape)) return _board.LastShape;
		return _groupLast.TryGetValue(name, out var last) ? last : tools[0];
	}

	private void Hover(PadView v, bool inside) => Tooltip.Hover(v, inside);

	private void BuildDock()
	{
		var x = 6.0;
		// Every control is centred vertically in the dock and followed by a 4-unit gap; x is the
		// running left edge.
		void Add(PadView v, double w, double h) { v.Frame = new(x, (DockHeight - h) / 2, w, h); Dock.Add(v); x += w + 4; }
		// A divider costs 2 + 1 + 4 + 2 = 9 units of width including the gap Add leaves after it.
		void Divider() { x += 2; Add(new PadDivider(), 1, 22); x += 2; }
		PadIconButton Tool(ScratchTool t)
		{
			var b = new PadIconButton(PadIcons.Tool(t), t.Title, Button)
			{
				// The tooltip names the key beside the tool.
				HoverText = ($"{t.Title}", KeyText(t)), OnHover = Hover,
				OnClick = () => _board.Choose(t),
				Role = "radio",
			};
			// A tool shown twice would keep only its last button here, so each tool should sit in
			// the plan once.
			ToolButtons[t] = b;
			return b;
		}
		List<List<DockEntry>> rows = LayoutPlan();
		for (var r = 0; r < rows.Count; r++)
		{
			// Dividers go between rows only, so a plan filtered down to one row has none.
			if (r > 0) Divider();
			foreach (var entry in rows[r]) switch (entry)
			{
				case DockEntry.Tool t:
					Add(Tool(t.T), Button, Button);
					break;
				case DockEntry.Group g:
					// Remembers what you last did in this square: a click picks that tool, and
					// the rest wait behind the menu.
					var group = new PadIconButton(PadIcons.Tool(g.Tools[0]), g.Name, Button)
					{
						HasMenu = true,
						HoverText = (g.Name, string.Join("  ", g.Tools.Select(KeyText).OfType<string>())),
						OnHover = Hover,
						OnClick = () => _board.Choose(LastOf(g.Name, g.Tools)),
						OnMenu = () => ShowGroupMenu(g.Name),
					};
					Add(group, Button, Button);
					// Registered only after Add, so GroupButton and ShapeButton return null for a
					// group that was filtered out; ShapeButton then throws on the null-forgiving
					// access.
					_groups.Add(new(g.Name, g.Tools, group));
					break;
				case DockEntry.Crop:
					// C toggles the crop tool.
					CropButton = new(PadIcons.CropPicture, "Crop", Button)
					{
						HoverText = ("Crop", "C"), OnHover = Hover,
						OnClick = _board.ToggleCropTool,
					};
					Add(CropButton, Button, Button);
					break;
				// Hides what reads as sensitive text; off while text is still being read.
				case DockEntry.Redact:
					RedactButton = new(PadIcons.Redact, RedactTitle, Button)
					{
						HoverText = (RedactTitle, "Ctrl+Shift+R"), OnHover = Hover,
						OnClick = _board.HideSensitiveText,
					};
					Add(RedactButton, Button, Button);
					break;
			}
		}
		// This divider always follows the last tool row and separates the tools from the colours.
		Divider();
		var palette = _board.Palette;
		for (var i = 0; i < palette.Count; i++)
		{
			var (name, color) = palette[i];
			// Copied so each click handler captures its own index rather than the loop variable's
			// final value.
			var index = i;
			// Built with the dark rendering; Refresh replaces it with the colour for the canvas's
			// current theme.
			var swatch = new PadSwatch(PadTheme.ToColor4(Shown(color, true), 1), name)
			{
				HoverText = (name, null), OnHover = Hover,
				OnClick = () => _board.SetColor(_board.Palette[index].Color, false),
			};
			Add(swatch, 26, 26);
			// Swatches advance 26 + 4 + 3 = 33 units each.
			x += 3;   // swatches sit close, but still as separate targets
			_swatches.Add(swatch);
		}
		// The custom colour well: it wears the active ink when that's no preset.
		_customSwatch = new PadSwatch(null, "More Colours") { IsCustom = true, HoverText = ("More Colours…", null), OnHover = Hover, OnClick = ShowColorPicker };
		Add(_customSwatch, 26, 26);
		Divider();
		foreach (ScratchSize size in Enum.GetValues<ScratchSize>())
		{
			var size1 = new PadIconButton(PadIcons.Size(size.Index), size.Name, Button)
			{
				HoverText = (size.Name, null), OnHover = Hover,
				OnClick = () => _board.SetSize(size),
				Role = "radio",
			};
			Add(size1, Button, Button);
			_sizeButtons.Add(size1);
		}
		// Takes back the gap after the final size button and adds a 6-unit right margin to match
		// the 6-unit start.
		x -= 4;   // the last button's spacing isn't owed to anything
		x += 6;
		// The dock's width comes only from its content; Layout later centres it without changing
		// that width.
		Dock.Frame = new(0, 0, x, DockHeight);
	}
	/// The bottom pills: undo and redo on one side, the zoom level and Back to the Sketch
	/// on the other.
	private void BuildPills()
	{
		UndoButton = new(PadIcons.Undo, "Undo", 32)
		{
			HoverText = ("Undo", "Ctrl+Z"), OnHover = Hover,
			OnClick = () => _board.Canvas.Undo(),
		};
		RedoButton = new(PadIcons.Redo, "Redo", 32)
		{
			HoverText = ("Redo", "Ctrl+Shift+Z"), OnHover = Hover,
			OnClick = () => _board.Canvas.Redo(),
		};
		// Two 32-unit buttons at x 4 and 38 leave a 2-unit gap and a 4-unit edge each side, for
		// the 74-unit pill.
		UndoButton.Frame = new(4, 4, 32, 32); RedoButton.Frame = new(38, 4, 32, 32);
		History.Add(UndoButton); History.Add(RedoButton);
		History.Frame = new(0, 0, 74, PillHeight);

		// The zoom level reads on the left of the pill; Back to the Sketch sits on the right.
		ZoomLabel = new("100%", Draw.Format(12, weight: FontWeight.Medium, family: "Cascadia Mono"), "Zoom") { Frame = new(10, 4, 52, 32) };
		ZoomLabel.OnClick = ShowZoomMenu;   // the zoom menu, opened from the level it measures
		ZoomPill.Add(ZoomLabel);

		Recenter = new(PadIcons.Scope, "Back to the sketch", 32)
		{
			HoverText = ("Back to the Sketch", "Ctrl+0"), OnHover = Hover,
			OnClick = () => _board.Canvas.ZoomToFit(null),
		};
		// The label ends at 62, so the button abuts it; 62 + 32 + 4 gives the 98-unit pill width.
		Recenter.Frame = new(62, 4, 32, 32);
		ZoomPill.Add(Recenter);
		ZoomPill.Frame = new(0, 0, 98, PillHeight);
	}

	/// The hint shows while the board is empty and fades away once there's something on it.
	private void BuildHint()
	{
		Hint.Add(_hintTitle);
		Hint.Add(_hintDetail);
		Hint.SetAlpha(0);
	}

	private void BuildShelf()
	{
		CopyButton = new("Copy", null, "Copy (Ctrl+C): a picture of what's on the pad, or what's picked", true, 68)
		{ OnClick = () => _board.CopyPicture(), OnDrag = () => _board.DragOut() };
		SaveButton = new("Save", null, "Save (Ctrl+S) to your captures", false, 60)
		{ OnClick = () => _board.Save() };
		MoreButton = new(null, PadIcons.Ellipsis, "More") { OnClick = ShowMoreMenu };
		CloseButton = new(null, PadIcons.Close, "Close the Scratch Pad (Esc)") { OnClick = _board.Close };
		var sx = 0.0;
		foreach (var b in new ShelfButton[] { CopyButton, SaveButton, MoreButton, CloseButton })
		{
			b.Frame = new(sx, 0, b.Frame.Width, b.Frame.Height);
			b.OnHover = Hover;
			Shelf.Add(b);
			sx += b.Frame.Width + 8;
		}
		// Subtracts the trailing 8-unit gap the loop added after the last button.
		Shelf.Frame = new(0, 0, sx - 8, BarButton);
	}

	public void Layout(CGRect bounds, double top)
	{
		// On the pad the overlay fills the bounds; on the editor it spans from the origin to
		// the bounds' far corner.
		Overlay.Frame = DockKind == Kind.Pad ? bounds : new(0, 0, bounds.MaxX, bounds.MaxY);
		var inset = DockKind == Kind.Pad ? Margin : 12.0;
		var dockY = bounds.MaxY - inset - DockHeight;
		Dock.Frame = new(
			CGMath.Rounded(bounds.MinX + (bounds.Width - Dock.Frame.Width) / 2), dockY,
			Dock.Frame.Width, DockHeight);
		// 24 is half of DockHeight, so the 40-unit pills are centred on the dock: they start 4
		// units below its top.
		var barY = dockY + 24;   // the pills sit level with the dock's middle
		History.Frame = new(inset, CGMath.Rounded(barY - PillHeight / 2), History.Frame.Width, PillHeight);
		ZoomPill.Frame = new(bounds.MaxX - inset - ZoomPill.Frame.Width, CGMath.Rounded(barY - PillHeight / 2), ZoomPill.Frame.Width, PillHeight);
		// The style bar floats just above the dock, centred.
		StyleBar.Frame = new(
			CGMath.Rounded(bounds.MinX + (bounds.Width - StyleBar.Frame.Width) / 2),
			dockY - 8 - PillHeight, StyleBar.Frame.Width, PillHeight);
		// The hint is sized to its longer line; PlaceHint puts it in place.
		var titleSize = _hintTitle.Measure();
		var detailSize = _hintDetail.Measure();
		var hintWidth = Math.Max(titleSize.Width, detailSize.Width) + 20;
		Hint.Frame = new(Hint.Frame.X, Hint.Frame.Y, hintWidth, 60);
		// Stored so PlaceHint can reposition the hint later, when ShelfReveal changes, without a
		// full layout.
		_hintArea = (bounds, top);
		PlaceHint();
		_hintTitle.Frame = new(0, 0, hintWidth, Math.Ceiling(titleSize.Height));
		// The detail line is bottom-aligned to 54 within the 60-unit hint, whatever its measured
		// height.
		_hintDetail.Frame = new(0, 54 - Math.Ceiling(detailSize.Height), hintWidth, Math.Ceiling(detailSize.Height));
		LayoutControls();
	}

	/// The hint sits centred, midway between the top (or the revealed drawer's edge) and
	/// the dock.
	public void PlaceHint()
	{
		var (Bounds, Top) = _hintArea;
		// With the drawer revealed the hint centres below the drawer's edge, scaled by the reveal
		// amount, instead of below the given top.
		var barTop = ShelfReveal is { } reveal ? reveal * CapturesDrawerMaths.Edge : Top;
		Hint.Frame = new(CGMath.Rounded((Bounds.Width - Hint.Frame.Width) / 2),
			CGMath.Rounded((barTop + Bounds.MaxY - DockHeight - Margin) / 2 - 30),
			Hint.Frame.Width, Hint.Frame.Height);
	}

	/// Puts the shelf on the overlay, shows it, and places it in the top right corner.
	public void PlaceControlsOnPad()
	{
		// Adds the shelf only once; LayoutControls does nothing until the shelf is on this
		// overlay.
		if (Shelf.Parent != Overlay) Overlay.Add(Shelf);
		Shelf.SetAlpha(1);
		Shelf.Hidden = false;
		LayoutControls();
	}

	private void LayoutControls()
	{
		if (Shelf.Parent != Overlay) return;   // the shelf isn't on this overlay
		Shelf.Frame = new(Overlay.Frame.Width - Margin - Shelf.Frame.Width, Margin,
			Shelf.Frame.Width, Shelf.Frame.Height);
	}

	public void ShowToast(string text, double seconds = 1.6)
	{
		// Matches the style bar's top, dockY - 8 - PillHeight, and sits 10 more above it so the
		// toast clears the bar.
		var y = Dock.Frame.MinY - 8 - PillHeight;   // above the dock and the style bar
		Toast.Show(text, Dock.Frame.MidX, y - 10, seconds);
	}

	public void Refresh()
	{
		var tool = _board.Tool;
		var cropping = _board.IsCroppingTool;
		// While cropping no tool button is lit, even the active tool's.
		foreach (var (t, b) in ToolButtons) b.IsOn = t == tool && !cropping;
		// Each group's corner shows the tool its square would do now, and remembers the last
		// one so a click between strokes still means that.
		foreach (var group in _groups)
		{
			// Remembers the group's tool only while it is active, so LastOf can return it after
			// the user switches elsewhere.
			if (group.Tools.Contains(tool)) _groupLast[group.Name] = tool;
			var last = LastOf(group.Name, group.Tools);
			group.Button.IsOn = group.Tools.Contains(tool) && !cropping;
			group.Button.Icon = PadIcons.Tool(last);
			group.Button.HoverText = (last.Title, KeyText(last));
		}
		if (CropButton is { } cb) cb.IsOn = cropping;
		if (RedactButton is { } rb) rb.Enabled = !_board.IsReadingText && !cropping;
		var style = _board.ShownStyle;
		// A custom colour wears its own well while it's being drawn with; a preset wears
		// its palette ink, in the on-screen family.
		var onScreen = _board.Canvas.Dark;
		for (var i = 0; i < _swatches.Count; i++)
		{
			var color = _board.Palette[i].Color;
			_swatches[i].Color = PadTheme.ToColor4(Shown(color, onScreen), 1);
			// With no shown style nothing is selected, because null never equals a colour.
			_swatches[i].IsSelected = style?.Color == color;
		}
		// The well is selected only when a style exists and its colour matches no preset.
		var custom = style is { } sw && !_board.Palette.Any(p => p.Color == sw.Color);
		_customSwatch!.IsSelected = custom;
		_customSwatch.Color = custom ? PadTheme.ToColor4(Shown(style!.Value.Color, onScreen), 1) : null;
		for (var i = 0; i < _sizeButtons.Count; i++)
			_sizeButtons[i].IsOn = style?.Size.Index == i;
		var any = style != null;
		// Swatches are dimmed but still clickable when nothing takes a style; sizes are disabled
		// instead.
		foreach (var swatch in _swatches) swatch.SetAlpha(any ? 1 : 0.4);
		_customSwatch!.SetAlpha(any ? 1 : 0.4);
		foreach (var b in _sizeButtons) b.Enabled = any && _board.SizeApplies;
		UndoButton.Enabled = _board.CanUndoNow;
		RedoButton.Enabled = _board.CanRedoNow;
		RefreshStyleBar();
		ZoomChanged();
		// The hint shows only while the board is empty and nothing is being typed.
		var fresh = _board.Editor.Items.Count == 0 && !_board.Text.IsEditing;
		// Fades only when the state flips, so repeated refreshes don't restart the animation; it
		// comes in slower, 0.4 s, than it goes, 0.15 s.
		if (_hintShown != fresh)
		{
			_hintShown = fresh;
			Hint.FadeTo(fresh ? 1 : 0, fresh ? 0.4 : 0.15);
		}
		_board.Invalidate();
	}

	/// A change of selection refreshes the whole chrome.
	public void SelectionChanged() => Refresh();

	/// Coalesces refresh requests into one, posted to the current synchronization context;
	/// with none, refreshes straight away.
	private bool _refreshPending;
	public void SetNeedsRefresh()
	{
		// A refresh already posted will pick up this change too, so later requests before it runs
		// are dropped.
		if (_refreshPending) return;
		_refreshPending = true;
		var context = SynchronizationContext.Current;
		if (context != null)
			context.Post(_ => { _refreshPending = false; Refresh(); }, null);
		else { _refreshPending = false; Refresh(); }   // no context: refresh now
	}

	private string _styleKey = "";

	/// Which style groups are on offer right now, in order.
	public IReadOnlyList<StyleGroup> StyleBarGroups => _board.StyleTargetNow.Groups;

	public enum StyleGroup { Fill, Dash, Corners, StartHead, EndHead, TextLook, Font, Align, Shadow, Opacity }
	private readonly List<(PadIconButton Button, Func<bool> Lit)> _styleControls = [];

	/// Updates the zoom level, and whether Back to the Sketch has anywhere to go.
	public void ZoomChanged()
	{
		var canvas = _board.Canvas;
		// A zoom of 1.5 reads "150%".
		ZoomLabel.Text = $"{(int)CGMath.Rounded(canvas.Zoom * 100)}%";
		// Back to the Sketch is only on while the drawing is out of sight.
		var away = _board.Editor.Items.Count > 0 && !canvas.AnythingInSight;
		Recenter.Enabled = away;
		Recenter.SetAlpha(away ? 1 : 0.35);
	}

	/// Dismiss anything open when new information would make it lie — a hover that has
	/// outlived its pointer, a colour picker for what you picked.
	public void CloseMenus()
	{
		Tooltip.HideNow();
		ColorPicker.Current?.Dismiss();
	}

	/// Copy flashes "Copied" in its own label for a moment.
	public void ShowCopied()
	{
		CopyButton.SetTitle("Copied");
		// Cancels a pending reset so repeated copies keep "Copied" for a full 1.2 s after the last
		// one.
		_copiedReset?.Invalidate();
		_copiedReset = new(1.2, () => CopyButton.SetTitle("Copy"));
	}

	private Drawer.PadTimer? _copiedReset;

	/// The menu of a group's tools, with their keys, the current one ticked.
	public PadMenu ShapeMenu() => GroupMenu("Shapes");
	public PadMenu GroupMenu(string name)
	{
		var menu = new PadMenu();
		var group = _groups.FirstOrDefault(g => g.Name == name);
		// An unknown or filtered-out group gives an empty menu rather than failing.
		if (group == null) return menu;
		foreach (var t in group.Tools)
			menu.Add(t.Title, () => _board.Choose(t), KeyText(t), ticked: _board.Tool == t);
		return menu;
	}
	private void ShowGroupMenu(string name)
	{
		if (GroupButton(name) is { } b) _board.ShowMenu(GroupMenu(name), b);
	}

	/// Opens the colour picker on the current ink.
	public void ShowColorPicker()
	{
		var ink = _board.ShownStyle?.Color ?? ScratchPalette.Ink;
		_board.ShowColorPicker(ink, _customSwatch!);
	}

	/// Zoom in, out, to fit, or to 100%.
	public PadMenu ZoomMenu()
	{
		var canvas = _board.Canvas;
		var menu = new PadMenu()
			.Add("Zoom In", canvas.ZoomIn, "Ctrl+=")
			.Add("Zoom Out", canvas.ZoomOut, "Ctrl+-")
			.Separator();
		return menu
			.Add("Zoom to Fit", () => canvas.ZoomToFit(null), "Ctrl+0")
			.Add("Zoom to 100%", () => canvas.GlideZoom(1, canvas.LastPointer), "Ctrl+1");
	}
	private void ShowZoomMenu() => _board.ShowMenu(ZoomMenu(), ZoomLabel, below: false);

	private void ShowMoreMenu() => _board.ShowMenu(MoreMenu(), MoreButton);

	/// The rare actions, off the main row.
	public PadMenu MoreMenu()
	{
		var menu = new PadMenu();
		menu.Add("Copy Area…", _board.BeginCopyArea, "Ctrl+Shift+C");
		menu.Add("Save to Captures", () => _board.Save(), "Ctrl+S");
		menu.Separator();
		// A pad's export settings: the background behind the copied and saved picture, and
		// its resolution.
		if (_board is ScratchPad scratchPad)
		{
			menu.Header("Copied and Saved Pictures");
			var export = scratchPad.Document.Export;

			var background = new PadMenu();
			foreach (ScratchExportBackground b in Enum.GetValues<ScratchExportBackground>())
				background.Add(Title(b), () => scratchPad.SetExportBackground(b), ticked: export.Background == b);
			menu.Add("Background: " + Title(export.Background), background);

			var resolution = new PadMenu();
			foreach (double s in new double[] { 1, 2, 3 })
				resolution.Add(Title(s), () => scratchPad.SetExportScale(s), ticked: export.Scale == s);
			menu.Add("Resolution: " + Title(export.Scale), resolution);

			menu.Separator();
		}
		menu.Add("Clear All", _board.ClearAll, enabled: _board.Editor.Items.Count > 0);
		return menu;
	}

	public static string Title(ScratchExportBackground b) => b switch
	{
		ScratchExportBackground.Shown => "The Pad’s Colour",
		ScratchExportBackground.Transparent => "Transparent",
		ScratchExportBackground.Light => "White",
		_ => "Black",
	};
	public static string Title(double s) => s == 1 ? "1× (Standard)" : s == 3 ? "3× (Extra Sharp)" : "2× (High Resolution)";

	/// Rebuilds the style bar when the groups on offer change, lights what applies, and
	/// fades the bar in or out.
	public void RefreshStyleBar()
	{
		var target = _board.StyleTargetNow;
		var groups = target.Groups;
		// The key folds the group list and the crop flag, so the bar is rebuilt only when either
		// changes, not on every refresh.
		var key = string.Join(",", groups) + (target.SingleImage ? "+crop" : "");
		if (key != _styleKey)
		{
			_styleKey = key;
			RebuildStyleBar(groups, target.SingleImage);
		}
		// The lit state is re-read on every refresh, because the closures read the shown style at
		// call time.
		foreach (var (button, lit) in _styleControls) button.IsOn = lit();
		var any = groups.Count > 0;
		// AlphaTarget is read rather than the current alpha, so a fade already under way counts as
		// its destination.
		var shown = !StyleBar.Hidden && StyleBar.AlphaTarget > 0.5;
		if (any != shown)
		{
			// Unhidden before fading in; fading out leaves Hidden alone.
			if (any) StyleBar.Hidden = false;
			StyleBar.FadeTo(any ? 1 : 0, any ? 0.18 : 0.12);   // quick: this follows a hand, not a door
		}
	}

	private void RebuildStyleBar(IReadOnlyList<StyleGroup> groups, bool crop)
	{
		StyleBar.RemoveAll();
		_styleControls.Clear();
		var x = 6.0;
		void Add(PadIcon icon, string label, Func<bool> isOn, Action action)
		{
			var b = new PadIconButton(icon, label, BarButton)
			{ HoverText = (label, null), OnHover = Hover, OnClick = action };
			b.Frame = new(x, 6, BarButton, BarButton);
			StyleBar.Add(b);
			_styleControls.Add((b, isOn));
			// Buttons are 28 wide on a 30-unit step, leaving a 2-unit gap.
			x += 30;
		}
		void Divider()
		{
			x += 4;   // without these the bar read as one unbroken row
			StyleBar.Add(new PadDivider() { Frame = new(x, 11, 1, 18) });
			x += 7;
		}
		// With no shown style the defaults of a new ScratchStyle decide which buttons light.
		ScratchStyle Shown() => _board.ShownStyle ?? new ScratchStyle();
		for (var gi = 0; gi < groups.Count; gi++)
		{
			if (gi > 0) Divider();
			switch (groups[gi])
			{
				case StyleGroup.Fill:
					foreach (var (f, label) in new[] { (ScratchFill.None, "No Fill"), (ScratchFill.Tint, "Tint"), (ScratchFill.Solid, "Solid") })
						Add(PadIcons.Fill(f), label, () => Shown().Fill == f, () => _board.Restyle((ref ScratchStyle s) => s.Fill = f));
					break;
				case StyleGroup.Dash:
					foreach (var (d, label) in new[] { (ScratchDash.Solid, "Solid"), (ScratchDash.Dashed, "Dashed"), (ScratchDash.Dotted, "Dotted") })
						Add(PadIcons.Dash(d), label, () => Shown().Dash == d, () => _board.Restyle((ref ScratchStyle s) => s.Dash = d));
					break;
				case StyleGroup.Corners:
					Add(PadIcons.Corners(false), "Square Corners", () => !Shown().Rounded, () => _board.Restyle((ref ScratchStyle s) => s.Rounded = false));
					Add(PadIcons.Corners(true), "Round Corners", () => Shown().Rounded, () => _board.Restyle((ref ScratchStyle s) => s.Rounded = true));
					break;
				case StyleGroup.StartHead:
					foreach (var h in Enum.GetValues<ScratchHead>())
						Add(PadIcons.Head(h, start: true), h == ScratchHead.None ? "No Start" : "Start: " + Capitalized(h),
							() => Shown().StartHead == h, () => _board.Restyle((ref ScratchStyle s) => s.StartHead = h));
					break;
				case StyleGroup.EndHead:
					foreach (var h in Enum.GetValues<ScratchHead>())
						Add(PadIcons.Head(h, start: false), h == ScratchHead.None ? "No End" : "End: " + Capitalized(h),
							() => Shown().EndHead == h, () => _board.Restyle((ref ScratchStyle s) => s.EndHead = h));
					break;
				case StyleGroup.TextLook:
					// The text body's treatments: how it reads over the picture.
					foreach (var (look, label) in new[] { (ScratchTextLook.Plain, "Plain Text"), (ScratchTextLook.Shadow, "Text on a Shadow"), (ScratchTextLook.Pill, "Text on a Pill"), (ScratchTextLook.Outline, "Outlined Text") })
						Add(PadIcons.TextLook(look), label, () => Shown().TextLook == look, () => _board.Restyle((ref ScratchStyle s) => s.TextLook = look));
					break;
				case StyleGroup.Font:
					// The four font families.
					foreach (var (font, label) in new[] { (ScratchFont.Sans, "Sans"), (ScratchFont.Rounded, "Rounded"), (ScratchFont.Serif, "Serif"), (ScratchFont.Mono, "Mono") })
						Add(PadIcons.Font(font), label, () => Shown().Font == font, () => _board.Restyle((ref ScratchStyle s) => s.Font = font));
					break;
				case StyleGroup.Align:
					// How the lines of a text body sit against each other along their width.
					foreach (var (align, icon, label) in new[] { (ScratchAlign.Left, PadIcons.AlignLeft, "Align Left"), (ScratchAlign.Center, PadIcons.AlignCenter, "Align Center"), (ScratchAlign.Right, PadIcons.AlignRight, "Align Right") })
						Add(icon, label, () => Shown().Align == align, () => _board.Restyle((ref ScratchStyle s) => s.Align = align));
					break;
				case StyleGroup.Shadow:
					Add(PadIcons.Shadow, "Shadow", () => Shown().Shadow, () => _board.Restyle((ref ScratchStyle s) => s.Shadow = !s.Shadow));
					if (crop)
					{
						// A single picked picture can be cropped from here.
						Add(PadIcons.Crop, "Crop", () => false, () =>
						{
							var id = _board.Editor.Selection.FirstOrDefault();
							// With nothing selected FirstOrDefault yields Guid.Empty and the crop
							// is not begun.
							if (id != Guid.Empty) _board.BeginCrop(id);
						});
					}
					break;
				case StyleGroup.Opacity:
					Add(PadIcons.Opacity, "Opacity", () => Shown().Opacity < 1, ShowOpacityMenu);
					break;
			}
		}
		// Takes back the last button's 2-unit gap and adds the 6-unit right margin.
		x -= 2;
		x += 6;
		// Centred on the overlay, at the height Layout gave it.
		StyleBar.Frame = new(CGMath.Rounded((Overlay.Frame.Width - x) / 2), StyleBar.Frame.Y, x, PillHeight);
	}
	private static string Capitalized(ScratchHead h)
	{
		var name = h.ToString();
		// Assumes the enum name has at least one character; "ARROW" or "arrow" both become
		// "Arrow".
		return char.ToUpperInvariant(name[0]) + name[1..].ToLowerInvariant();
	}

	/// The opacity steps, the current one ticked.
	public PadMenu OpacityMenu()
	{
		var current = _board.ShownStyle?.Opacity ?? 1.0;
		var menu = new PadMenu();
		foreach (var v in new[] { 1.0, 0.75, 0.5, 0.25 })
			menu.Add($"{(int)(v * 100)}%", () => _board.Restyle((ref ScratchStyle s) => s.Opacity = v), ticked: Math.Abs(current - v) < 0.01);
		return menu;
	}
	private void ShowOpacityMenu()
	{
		// Found by its label, so renaming the Opacity button breaks this lookup; with no match the
		// menu does not open.
		var button = _styleControls.LastOrDefault(c => c.Button.Label == "Opacity").Button;
		if (button != null) _board.ShowMenu(OpacityMenu(), button, below: false);
	}
}
