/*
 * Value-equal record pairing a title with an enabled flag that defaults to true.
 */
namespace Clap.Core;

public sealed record ChoiceOption(string Title, bool Enabled = true);
