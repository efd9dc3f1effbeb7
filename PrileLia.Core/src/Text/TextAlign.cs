/*
 * Four text alignment choices, with explicit values zero through three.
 */
namespace PrileLia.Core.Text;

public enum TextAlign
{
    Start = 0,
    Center = 1,
    End = 2,
    Justify = 3,
}
