/*
 * Names the four rectangle edges: the minimum and maximum along X and Y.
 */
namespace Clap.Core;

public enum CGRectEdge
{
    MinXEdge,
    MinYEdge,
    MaxXEdge,
    MaxYEdge,
}
