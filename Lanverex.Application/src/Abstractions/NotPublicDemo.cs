namespace Lanverex.Application.Abstractions;

/// <summary>Default (not the public demo). The demo edition registers its own instance with Active = true.</summary>
public sealed class NotPublicDemo : IPublicDemo
{
    /// <summary>
    /// Fixed at false, so anything gated on Active stays off unless another registration replaces
    /// this one.
    /// </summary>
    public bool Active => false;
}
