namespace Lanverex.Contracts;

public enum ScaleConnection
{
    None = 0,
    Simulated = 1,
    Serial = 2,
}

/// <summary>
/// Member values match System.IO.Ports.Parity, from None 0 through Space 4.
/// </summary>
public enum ScaleParity
{
    None = 0,
    Odd = 1,
    Even = 2,
    Mark = 3,
    Space = 4,
}

public enum ScaleLineEnding
{
    None = 0,
    Cr = 1,
    CrLf = 2,
    /// <summary>La respuesta termina en CR LF o en CR, lo que llegue.</summary>
    AutoCrLfCr = 3,
}

/// <summary>
/// None is 2, so an unset command kind reads as Text, not None.
/// </summary>
public enum ScaleCommandKind
{
    Text = 0,
    Hex = 1,
    None = 2,
}

public enum ScaleTicketState
{
    Pending = 1,
    InCart = 2,
    Charged = 3,
    Voided = 4,
}
