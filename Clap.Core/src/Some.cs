namespace Clap.Core;

/// <summary>
/// Holds a value that may or may not be there, as a record like the sum types around it.
/// </summary>
public readonly record struct Some<T>(T Value);
