/*
 * Media kind of a display advertisement: an image or a video.
 */
namespace Lanverex.Contracts;

public enum DisplayAdKind
{
    Image = 1,
    Video = 2
}
