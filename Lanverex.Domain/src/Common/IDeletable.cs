namespace Lanverex.Domain.Common;

/// <summary>A record that is soft-deleted.</summary>
public interface IDeletable
{
    /// <summary>
    /// Null while the record stands; set once it is soft-deleted.
    /// </summary>
    DateTime? DeletedUtc { get; }

    Guid? DeletedById { get; }
}
