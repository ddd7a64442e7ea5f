/*
 * String constants naming the two client platforms, Windows and Android.
 */
namespace Lanverex.Contracts;

public static class AppPlatforms
{
    public const string Windows = "windows";
    public const string Android = "android";
}
