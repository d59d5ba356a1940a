/*
 * Reads and writes one opaque byte blob; Write reports success as a bool.
 */
namespace Clap.Core;

public interface ISecretStore
{
    byte[]? Read();

    bool Write(byte[]? data);
}
