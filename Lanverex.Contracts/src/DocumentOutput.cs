namespace Lanverex.Contracts;

/// <summary>
/// Values are numbered from 1, so a default value names no output.
/// </summary>
public enum DocumentOutput
{
    /// <summary>Papel de rollo.</summary>
    Roll = 1,
    /// <summary>Hoja o página.</summary>
    Page = 2,
    /// <summary>Etiqueta individual.</summary>
    Label = 3,
}
