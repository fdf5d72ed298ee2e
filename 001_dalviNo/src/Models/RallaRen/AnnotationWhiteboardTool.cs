/*
 * Drawing tools as byte codes from 0, Pen first.
 */
namespace dalviNo.Models.RallaRen;

public enum AnnotationWhiteboardTool : byte
{
    Pen,
    Line,
    Circle,
    Rectangle,
    Rubber
}
