/*
 * Names the six crop aspect choices: free, the original's, and four named shapes.
 */
namespace Clap.Core;

public enum CropAspect
{
    Free,
    Original,
    Square,
    Classic,
    Wide,
    Vertical,
}
