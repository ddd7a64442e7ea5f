/*
 * Defines a petty-cash concept: a name, an in or out flow, an accounting code of 4 to 12 digits, a
 * third-party flag, an active flag, a sort order and soft-delete stamps. The constructor goes
 * through Update, so creating and editing share one set of checks, and a new concept always starts
 * active. ForEmployees is a chained step that tags a concept for employee advances. MarkDeleted
 * and Restore set and clear the delete stamps. Defaults lazily yields the starting catalogue with
 * sort orders 10, 20, 30 and so on.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Cash;

public class CashConcept : Entity, IDeletable
{
    private CashConcept() { Name = Account = string.Empty; }

    public CashConcept(string name, CashMovementType flow, string account, bool asksThirdParty, int sortOrder = 0)
    {
        // Placeholders so the non-nullable properties hold a value before Update assigns the
        // checked ones.
        Name = Account = string.Empty;
        Update(name, flow, account, asksThirdParty, true, sortOrder);
    }

    public string Name { get; private set; }
    public CashMovementType Flow { get; private set; }
    public string Account { get; private set; }
    public bool AsksThirdParty { get; private set; }
    /// <summary>Qué caja lo ofrece.</summary>
    public CashConceptUse Use { get; private set; }
    public bool IsActive { get; private set; }
    public int SortOrder { get; private set; }
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    public void Update(string name, CashMovementType flow, string account, bool asksThirdParty, bool isActive, int sortOrder)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("cash_concept.name", "Indique el nombre del concepto.");
        // A null account becomes an empty string, which then fails the length check. For example,
        // " 529595 " trims to six digits and passes, while "52-95" is rejected.
        var trimmed = (account ?? "").Trim();
        if (trimmed.Length is < 4 or > 12 || !trimmed.All(char.IsAsciiDigit))
            throw new DomainException("cash_concept.account", "La cuenta del concepto lleva de 4 a 12 números.");
        // Any CashMovementType other than In or Out is rejected.
        if (flow is not (CashMovementType.In or CashMovementType.Out))
            throw new DomainException("cash_concept.flow", "Elija si es entrada o salida.");
        // All checks run before any assignment, so a rejected Update leaves the concept as it was.
        Name = Names.Upper(name);
        Flow = flow;
        Account = trimmed;
        AsksThirdParty = asksThirdParty;
        IsActive = isActive;
        SortOrder = sortOrder;
    }

    public CashConcept ForEmployees()
    {
        Use = CashConceptUse.EmployeeAdvance;
        return this;
    }

    /// <summary>
    /// There is no guard against a repeat call, so a second call overwrites the delete stamps.
    /// </summary>
    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    /// <summary>
    /// Only the delete stamps are cleared; IsActive stays false until an Update sets it again.
    /// </summary>
    public void Restore()
    {
        DeletedUtc = null;
        DeletedById = null;
    }

    /// <summary>El catálogo inicial de conceptos de caja menor.</summary>
    public static IEnumerable<CashConcept> Defaults()
    {
        // Both local functions capture this counter and add 10 before each build, so the 13
        // yielded concepts get 10 through 130. Enumerating the sequence again starts over from 0.
        var order = 0;
        CashConcept Out(string name, string account, bool party = false) =>
            new(name, CashMovementType.Out, account, party, order += 10);
        CashConcept In(string name, string account, bool party = false) =>
            new(name, CashMovementType.In, account, party, order += 10);

        yield return Out("Gastos varios", "529595");
        yield return Out("Aseo y cafetería", "519525");
        yield return Out("Útiles y papelería", "519530");
        yield return Out("Transporte y domicilios", "523550");
        // These two share account 510506 and are the only defaults whose Use is set by
        // ForEmployees.
        yield return Out("Anticipo a empleado", "510506", party: true).ForEmployees();
        yield return Out("Préstamo a empleado", "510506", party: true).ForEmployees();
        yield return Out("Pago de propinas al personal", "281505");
        yield return Out("Consignación en el banco", "111005");
        yield return Out("Traslado a la caja general", "110510");

        yield return In("Sencillo o base adicional", "110510");
        yield return In("Retiro del banco", "111005");
        yield return In("Devolución de préstamo o anticipo", "133015", party: true);
        yield return In("Otros ingresos", "429595");
    }
}
