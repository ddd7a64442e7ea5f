/*
 * Named states for a scale ticket; numbering starts at 1, so a default 0 matches no state.
 */
namespace Lanverex.Domain.Scales;

public enum ScaleTicketStatus
{
    Pending = 1,
    InCart = 2,
    Charged = 3,
    Voided = 4,
}
