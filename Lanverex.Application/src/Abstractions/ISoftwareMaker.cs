namespace Lanverex.Application.Abstractions;

// El fabricante del software: nombre y NIT. NoSoftwareMaker no da ninguno.
public sealed record SoftwareMakerDto(string Name, string TaxId);

public sealed class NoSoftwareMaker : ISoftwareMaker
{
    /// <summary>
    /// Always null, so consumers must cope with having no maker.
    /// </summary>
    public SoftwareMakerDto Current => null;
}
