/*
 * Names the nine annotation tools; values count up from 0 for Arrow.
 */
namespace Clap.Core;

public enum AnnotationTool
{
    Arrow,
    Box,
    Measure,
    Highlight,
    Spotlight,
    Pixelate,
    Blur,
    Pen,
    Text,
}
