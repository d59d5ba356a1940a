namespace Clap.Core;

/// <summary>
/// Command-line answers: help (--help, -h: the reference of the clap:// links, the settings and the
/// shortcuts) and the settings report (--settings: this PC's settings and shortcuts as JSON).
/// </summary>
public static class CommandLineHelp
{
	/// <summary>
	/// Help or settings answered for a command-line invocation: written to output, then 0 as the exit
	/// code; null when the arguments asked for neither. Settings are given as a function so they are
	/// only produced when asked for.
	/// </summary>
	public static int? Run(IReadOnlyList<string> args, TextWriter output, Func<string> settingsJson)
	{
		// Help is checked before settings, so an invocation carrying both prints only the
		// reference and never produces the settings JSON.
		if (args.Contains("--help") || args.Contains("-h"))
		{
			output.WriteLine(Reference);
			return 0;
		}
		if (args.Contains("--settings"))
		{
			// The settings function runs only here; help or an unrelated invocation never calls
			// it.
			output.WriteLine(settingsJson());
			return 0;
		}

		// Null rather than an exit code lets the caller go on with its normal start-up when
		// neither answer was asked for.
		return null;
	}

	/// <summary>
	/// Padding to a column's width; longer text is cut to it.
	/// </summary>
	static string Pad(string s, int length) => s.Length < length ? s.PadRight(length) : s[..length];

	/// <summary>
	/// The command-line reference `--help` prints, sourced from the same vocabularies the parser
	/// accepts (URLCommand.Link, CaptureKindLinkNames.LinkName, PublicSettings, Shortcuts.Defaults), so the
	/// reference can't silently drift from what the links accept. It has no trailing newline:
	/// the caller writes it with its own line.
	/// </summary>
	public static string Reference => $"""
		Clap — screenshots and recordings. Drive it with clap:// links (Start-Process "clap://…" in PowerShell,
		start "" "clap://…" in cmd, a Start menu command, any app that opens links). Each does what Clap's menu does;
		changes show a notice.

		Captures (the same one again cancels it; a recording's again stops it):
		{string.Join("\n", CaptureKindTitles.MenuOrder.Select(k => $"  {Pad(URLCommand.Link(k), 30)} {CaptureKindTitles.Title(k)}"))}
		  clap://record/stop             Stop the recording and save it

		Other:
		  clap://settings[/TAB]          Open Settings (TAB: {string.Join(", ", Enum.GetValues<SettingsPane>().Select(p => p.RawValue()))})
		  clap://recent                  Show (or hide) the recent captures' drawer
		  clap://scratch                 Show (or hide) the Scratch Pad
		  clap://scratch/copy            Copy what's on the Scratch Pad as a picture (without showing it)
		  clap://folder                  Open the captures folder
		  clap://raycast                 Make Start menu commands for all of these (Windows Search and launchers find them)

		Settings: clap://set?NAME=VALUE[&NAME=VALUE…]   e.g. Start-Process "clap://set?sound=off&scroll-speed=slow"
		{string.Join("\n", PublicSettings.All.Select(s => $"  {Pad(s.Name, 16)} {Pad(string.Join(" | ", s.Values), 34)} {s.Title}"))}

		Shortcuts: clap://shortcut/CAPTURE?keys=KEYS   e.g. Start-Process "clap://shortcut/region?keys=ctrl+alt+s"
		  CAPTURE:
		{string.Join("\n", CaptureKindTitles.MenuOrder.Select(k => $"    {Pad(CaptureKindLinkNames.LinkName(k), 18)} {CaptureKindTitles.Title(k)}{(Shortcuts.Defaults.TryGetValue(k, out var combo) ? $", {combo.Written} by default" : "")}"))}
		  KEYS: modifiers ctrl, alt, shift, win (at least one of ctrl, alt, win; F-keys may stand alone) and a key:
		        a letter, digit or punctuation, f1–f20, space, enter, tab, backspace, delete, esc, up, down, left, right.
		        keys=none removes the shortcut. Windows' own (win+shift+s, print screen, alt+tab…) and another
		        capture's aren't taken: the notice says why.
		  clap://shortcuts/reset         Back to the defaults (1–5 take pictures, 6–9 record)

		This PC's settings and shortcuts now, as JSON:  Clap.exe --settings
		""".ReplaceLineEndings("\n");
}
