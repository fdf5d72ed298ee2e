/*
 * Kinds of capture source: a whole screen, one window, or a still image.
 */
namespace dalviNo.Interfaces
{
    public enum SourceType : int
    {
        Screen = 0,
        Window = 1,
        StaticImage = 2
    }
}
