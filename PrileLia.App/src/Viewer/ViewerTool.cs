/*
 * Names the viewer's interaction modes: selecting, panning, text, markup, shapes, notes, images,
 * stamps and object editing.
 */
namespace PrileLia.App.Viewer;

public enum ViewerTool
{
    Select,
    Hand,
    AddText,
    EditText,
    Highlight,
    Underline,
    StrikeOut,
    Draw,
    Rectangle,
    Ellipse,
    Line,
    Arrow,
    Note,
    Image,
    Stamp,
    EditObjects,
}
