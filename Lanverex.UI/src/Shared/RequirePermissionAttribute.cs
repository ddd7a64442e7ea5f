namespace Lanverex.UI.Shared;

/// <summary>
/// A context's own access rule, checked by the client
/// shell after sign-in: the user holds at least one of the listed permissions
/// or the context is shown as forbidden instead of being offered in the menu.
/// The same permission keys the server enforces, so the UI and the API cannot
/// disagree about who may open a context.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class RequirePermissionAttribute : Attribute
{
    /// <summary>
    /// AnyOf keeps the order given.
    /// </summary>
    public RequirePermissionAttribute(params string[] anyOf) => AnyOf = anyOf;

    /// <summary>
    /// Inherited is false, so a derived page does not pick up its base class's rule and must
    /// declare its own.
    /// </summary>
    public IReadOnlyList<string> AnyOf { get; }
}
