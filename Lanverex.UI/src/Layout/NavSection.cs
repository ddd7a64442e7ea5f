/*
 * Holds an immutable pair of a key string and a title string.
 */
namespace Lanverex.UI.Layout
{
    /// <summary>
    /// Equality and hashing compare both Key and Title, not Key alone.
    /// </summary>
    public sealed record NavSection(string Key, string Title);

}
