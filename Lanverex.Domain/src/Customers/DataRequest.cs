using Lanverex.Domain.Common;
using Lanverex.Domain.Payroll;

namespace Lanverex.Domain.Customers;

/// <summary>
/// Un titular pide saber, rectificar o borrar sus datos, o se queja del uso que se les da.
/// La ley 1581 manda a contestarle en diez días hábiles (15 en una queja).
/// El vencimiento se recalcula cada vez que se edita la solicitud.
/// </summary>
public class DataRequest : Entity
{
    public const int QueryBusinessDays = 10;
    public const int ComplaintBusinessDays = 15;

    // Para Dapper

#pragma warning disable CS8618
    private DataRequest()
    {
        HolderName = HolderDocument = Details = string.Empty;
    }
#pragma warning restore CS8618

    public DataRequest(DataRequestKind kind, string holderName, string holderDocument,
        string? contact, string details, DateOnly receivedOn, DateTime createdUtc, Guid? createdById)
    {
        // Placeholders for the non-nullable strings before Update assigns them.
        HolderName = HolderDocument = Details = string.Empty;

        // Creation data is set only here; Update never touches it.
        CreatedUtc = createdUtc;
        CreatedById = createdById;
        Update(kind, holderName, holderDocument, contact, details, receivedOn);
    }

    public DataRequestKind Kind { get; private set; }
    public string HolderName { get; private set; }
    public string HolderDocument { get; private set; }
    public string? Contact { get; private set; }
    public string Details { get; private set; }

    public DateOnly ReceivedOn { get; private set; }
    public DateOnly DueOn { get; private set; }

    public string? Answer { get; private set; }
    public DateOnly? AnsweredOn { get; private set; }

    public DateTime CreatedUtc { get; private set; }
    public Guid? CreatedById { get; private set; }

    public bool IsOpen => AnsweredOn is null;

    public void Update(DataRequestKind kind, string? holderName, string? holderDocument,
        string? contact, string? details, DateOnly receivedOn)
    {
        // Rejects integers cast to DataRequestKind that match no member.
        if (!Enum.IsDefined(kind))
            throw new DomainException("data_request.kind", "Elija qué pide el titular.");

        HolderName = Names.Upper(Fields.Required(holderName, "el nombre del titular", 150, "data_request.holder"));
        HolderDocument = Fields.Required(holderDocument, "el documento del titular", 30, "data_request.document");
        Contact = Fields.Optional(contact, "el medio de respuesta", 200);
        Details = Fields.Required(details, "lo que pide", 2000, "data_request.details");

        Kind = kind;
        ReceivedOn = receivedOn;
        // Recomputed on every edit, so changing the kind or the received date moves the deadline.
        DueOn = DueDate(kind, receivedOn);
    }

    public void Respond(string? answer, DateOnly answeredOn)
    {
        var text = Fields.Required(answer, "la respuesta", 4000, "data_request.answer");

        // An answer on the day the request was received is accepted; only an earlier date is
        // rejected. Responding again overwrites the previous answer.
        if (answeredOn < ReceivedOn)
            throw new DomainException("data_request.answered_on",
                "La respuesta no puede ser anterior a la solicitud.");

        Answer = text;
        AnsweredOn = answeredOn;
    }

    /// <summary>
    /// Días hábiles, no calendario: reutiliza la misma tabla de feriados que la nómina.
    /// Cuenta desde el día siguiente a la recepción.
    /// </summary>
    public static DateOnly DueDate(DataRequestKind kind, DateOnly receivedOn)
    {
        // Every kind other than Query gets the complaint term.
        var days = kind == DataRequestKind.Query ? QueryBusinessDays : ComplaintBusinessDays;
        var date = receivedOn;

        // The received day itself is not counted. If every day were a business day, a query
        // received on the 1st would be due on the 11th.
        while (days > 0)
        {
            date = date.AddDays(1);
            // Days that are not business days move the date forward without counting.
            if (ColombianHolidays.IsBusinessDay(date, false)) days--;
        }

        // The result is always a business day, because the loop ends right after counting one.
        return date;
    }
}
