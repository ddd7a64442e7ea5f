using Lanverex.Domain.Common;

namespace Lanverex.Domain.Customers;

/// <summary>
/// Un mensaje a los clientes para que vuelvan a comprar. El administrador escribe qué
/// lleva, a quién y por qué medio. Lo manda el servicio; aquí solo queda el resumen del envío.
/// </summary>
public class Campaign : Entity
{
    // Para Dapper
#pragma warning disable CS8618
    private Campaign() { Name = Body = string.Empty; }
#pragma warning restore CS8618

    public Campaign(string name, string? subject, string body, CampaignChannel channel,
        CampaignAudience audience, int recentDays, Guid createdBy, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("campaign.name", "Indique el nombre de la campaña.");

        // A subject is required only for email; other channels may leave it null.
        if (channel == CampaignChannel.Email && string.IsNullOrWhiteSpace(subject))
            throw new DomainException("campaign.subject", "Indique el asunto del correo.");

        if (string.IsNullOrWhiteSpace(body))
            throw new DomainException("campaign.body", "Escriba el mensaje.");

        // RecentDays is checked only for RecentBuyers. For other audiences any value, including
        // zero or negative, is stored as given.
        if (audience == CampaignAudience.RecentBuyers && (recentDays < 1 || recentDays > 730))
            throw new DomainException("campaign.days", "Indique de 1 a 730 días.");

        // Trimming happens after the blank checks, so the stored name and body are never empty.
        Name = name.Trim();
        Subject = subject?.Trim();
        Body = body.Trim();
        Channel = channel;
        Audience = audience;
        RecentDays = recentDays;
        CreatedBy = createdBy;
        CreatedUtc = nowUtc;
    }

    public string Name { get; private set; }
    public string? Subject { get; private set; }
    public string Body { get; private set; }
    public CampaignChannel Channel { get; private set; }
    public CampaignAudience Audience { get; private set; }
    public int RecentDays { get; private set; }
    public Guid CreatedBy { get; private set; }
    public DateTime CreatedUtc { get; private set; }

    public int Recipients { get; private set; }
    public int Sent { get; private set; }
    public int Failed { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>
    /// Each call replaces the previous totals instead of adding to them.
    /// </summary>
    public void Record(int recipients, int sent, int failed, string? lastError)
    {
        Recipients = recipients;
        Sent = sent;
        Failed = failed;
        // The error is cut to its first 300 characters; null stays null.
        LastError = lastError is { Length: > 300 } ? lastError[..300] : lastError;
    }

    /// <summary>
    /// {nombre} se cambia por el del cliente al mandarlo; lo demás del mensaje queda tal cual
    /// lo escribió el administrador.
    /// </summary>
    public string For(string customerName) =>
        Body.Replace("{nombre}", customerName, StringComparison.OrdinalIgnoreCase);
}
