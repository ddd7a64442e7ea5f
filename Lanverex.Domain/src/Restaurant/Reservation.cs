/*
 * Models a table reservation whose status can change freely until it is seated; Seat records the
 * order opened for it, and after that neither its details nor its status can change. The
 * constructor validates through Update and only then sets Pending and the creator.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Restaurant;

/// <summary>
/// Reserva de mesa. Empieza pendiente.
/// </summary>
public class Reservation : Entity
{
    private Reservation()
    {
        Name = string.Empty;
    }

    public Reservation(string name, string? phone, int guests, DateTime startUtc,
        Guid? tableId, string? notes, Guid createdBy)
    {
        Name = string.Empty;
        Update(name, phone, guests, startUtc, tableId, notes);
        Status = ReservationStatus.Pending;
        CreatedBy = createdBy;
    }

    public string Name { get; private set; }
    public string? Phone { get; private set; }   // obligatorio
    public int Guests { get; private set; }
    public DateTime StartUtc { get; private set; }
    public Guid? TableId { get; private set; }
    public string? Notes { get; private set; }
    public ReservationStatus Status { get; private set; }
    public Guid CreatedBy { get; private set; }
    public Guid? OrderId { get; private set; }

    public void Update(string name, string? phone, int guests, DateTime startUtc, Guid? tableId, string? notes)
    {
        // Once seated the reservation is frozen, so an edit made after the guests sit down fails
        // before any field is changed.
        if (Status == ReservationStatus.Seated)
            throw new DomainException("reservation.used", "La reserva ya se usó en la mesa; no se puede modificar.");
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("reservation.name", "Indique a nombre de quién es la reserva.");
        // Guests must be 1 to 500; the name is upper-cased and notes are trimmed, with blank notes
        // stored as null.
        if (guests is < 1 or > 500) throw new DomainException("reservation.guests", "Indique cuántas personas vienen.");
        Name = name.Trim().ToUpperInvariant();
        Phone = Phones.Require(phone, "El teléfono");
        Guests = guests;
        StartUtc = startUtc;
        TableId = tableId;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
    }

    /// <summary>
    /// Status is set before OrderId, so if the status change is refused the order link is not
    /// written; seating an already seated reservation passes SetStatus and replaces the order id.
    /// </summary>
    public void Seat(Guid orderId)
    {
        SetStatus(ReservationStatus.Seated);
        OrderId = orderId;
    }

    /// <summary>
    /// Cambia el estado. Una reserva ya usada en la mesa no puede pasar a otro estado.
    /// </summary>
    public void SetStatus(ReservationStatus status)
    {
        if (Status == ReservationStatus.Seated && status != ReservationStatus.Seated)
            throw new DomainException("reservation.used", "La reserva ya se usó en la mesa; no se puede cambiar.");
        Status = status;
    }
}
