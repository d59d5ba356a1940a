/*
 * A delegate that changes a value in place through a ref parameter.
 */
namespace Clap.Core;

public delegate void Mutation<T>(ref T value);
