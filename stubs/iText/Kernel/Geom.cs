// Stand-in for the iText 7 package (itext), which is not served: only the members the project
// calls. PDF coordinates in points, origin at the bottom-left, as in iText.
namespace iText.Kernel.Geom;

public class Rectangle(float x, float y, float width, float height)
{
    internal float X { get; } = x;
    internal float Y { get; } = y;

    public float GetWidth() => width;

    public float GetHeight() => height;
}
