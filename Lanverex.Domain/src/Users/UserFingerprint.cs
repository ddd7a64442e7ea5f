using System;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Users;

/// <summary>La huella inscrita de un dedo con que el operador ingresa sin escribir PIN. No se guarda la
/// imagen de la huella, sino las plantillas con que el lector la compara.</summary>
public class UserFingerprint : Entity
{
    /// <summary>Tope de dedos inscritos por usuario.</summary>
    public const int MaxFingersPerUser = 2;
    /// <summary>
    /// Kept only for EF Core materialization.
    /// </summary>
    private UserFingerprint() => Templates = string.Empty; // EF Core

    public UserFingerprint(Guid userId, int finger, string templates, DateTime createdUtc)
    {
        // Finger numbers run from 1 to 10 inclusive. Both checks run before any field is set.
        if (finger is < 1 or > 10) throw new DomainException("fingerprint.finger", "Dedo no válido.");
        // Null and empty are rejected, but a whitespace-only string is not.
        if (string.IsNullOrEmpty(templates)) throw new DomainException("fingerprint.templates", "La huella no tiene tomas.");
        UserId = userId;
        Finger = finger;
        Templates = templates;
        CreatedUtc = createdUtc;
    }

    public Guid UserId { get; private set; }
    /// <summary>Dedo inscrito, de 1 a 10.</summary>
    public int Finger { get; private set; }
    /// <summary>Tomas del dedo, las plantillas con que se compara.</summary>
    public string Templates { get; private set; }
    public DateTime CreatedUtc { get; private set; }
}
