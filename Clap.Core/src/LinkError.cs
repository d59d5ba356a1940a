namespace Clap.Core;

/// <summary>Why a <c>clap://set</c> link couldn't define a setting's new value.</summary>
public abstract record LinkError
{
    /// <summary>
    /// Picks the sentence by matching the concrete record type; a Shortcut reuses its KeyCombo
    /// problem's own message, and any other subclass gets an empty string.
    /// </summary>
    public string Message => this switch
    {
        UnknownSetting s => $"There's no setting “{s.Name}”.",
        BadValue v => $"“{v.Value}” isn't a {v.Name} ({string.Join(", ", v.Values)}).",
        NothingToSet => "The link didn't say what to change.",
        UnknownCapture c => $"There's no capture “{c.Name}”.",
        BadKeys k => $"“{k.Keys}” isn't a shortcut (like ctrl+alt+s).",
        Shortcut s => s.Problem.Message,
        _ => ""
    };
    public sealed record UnknownSetting(string Name)         : LinkError;
    public sealed record BadValue(string Name, string Value, IReadOnlyList<string> Values) : LinkError
    {
        /// <summary>
        /// Compares Values element by element with SequenceEqual, so two errors listing the same
        /// allowed values in the same order are equal even when they hold different list instances.
        /// </summary>
        public bool Equals(BadValue? other)
            => other is not null && Name == other.Name && Value == other.Value && Values.SequenceEqual(other.Values);

        /// <summary>
        /// Values is left out of the hash, which stays consistent because equal errors always share
        /// Name and Value.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Name, Value);
    }
    public sealed record NothingToSet                        : LinkError;
    public sealed record UnknownCapture(string Name)         : LinkError;
    public sealed record BadKeys(string Keys)                : LinkError;
    public sealed record Shortcut(KeyCombo.Problem Problem)  : LinkError;
}
