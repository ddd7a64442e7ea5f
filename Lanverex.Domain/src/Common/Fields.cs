using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanverex.Domain.Common;

/// <summary>
/// Limpieza y validación de los campos de texto de las entidades. La etiqueta va en minúsculas con
/// su artículo ("el nombre del negocio") y forma el mensaje del error.
/// </summary>
public static class Fields
{
    /// <summary>Texto obligatorio, recortado y de hasta <paramref name="max"/> caracteres.</summary>
    public static string Required(string? value, string label, int max, string code)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new DomainException(code, $"Indique {label}.");
        return Limit(value.Trim(), label, max);
    }

    /// <summary>Texto opcional: vacío queda null; si viene, recortado y de hasta <paramref name="max"/> caracteres.</summary>
    public static string? Optional(string? value, string label, int max) =>
        string.IsNullOrWhiteSpace(value) ? null : Limit(value.Trim(), label, max);

    /// <summary>Código: vacío queda null; si viene, recortado y en mayúsculas.</summary>
    public static string? Code(string? value, string label, int max) =>
        string.IsNullOrWhiteSpace(value) ? null : Limit(value.Trim().ToUpperInvariant(), label, max);

    /// <summary>Solo dígitos ASCII, entre <paramref name="min"/> y <paramref name="max"/>; vacío queda null.</summary>
    public static string? Digits(string? value, string label, int max, int min)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var digits = value.Trim();
        if (!digits.All(char.IsAsciiDigit))
            throw new DomainException("field.digits", $"{Capital(label)} solo puede tener números.");
        if (digits.Length < min || digits.Length > max)
            throw new DomainException("field.digits_length", min == max
                ? $"{Capital(label)} tiene {max} dígitos."
                : $"{Capital(label)} tiene entre {min} y {max} dígitos.");
        return digits;
    }

    /// <summary>Porcentaje de 0 a 100.</summary>
    public static decimal Percent(decimal value, string label) =>
        value is >= 0m and <= 100m ? value
            : throw new DomainException("field.percent", $"{Capital(label)} va de 0 a 100 %.");

    /// <summary>Quita las tildes y diéresis: "Única" da "Unica". La Ñ también pierde la virgulilla.</summary>
    public static string WithoutAccents(this string value)
    {
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var kept = decomposed.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark);
        return new string(kept.ToArray()).Normalize(NormalizationForm.FormC);
    }

    private static string Limit(string value, string label, int max) =>
        value.Length <= max ? value
            : throw new DomainException("field.too_long", $"{Capital(label)} admite hasta {max} caracteres.");

    internal static string Capital(string label) =>
        label.Length == 0 ? label : char.ToUpperInvariant(label[0]) + label[1..];
}

/// <summary>Nombres de personas, productos y lugares: se guardan recortados y en mayúsculas.</summary>
public static class Names
{
    public static string Upper(string value) => value.Trim().ToUpperInvariant();
}

/// <summary>Correos: recortados y en minúsculas; algo antes de la arroba y un dominio con punto.</summary>
public static partial class Emails
{
    [GeneratedRegex(@"^[a-z0-9._%+\-]+@[a-z0-9\-]+(\.[a-z0-9\-]+)*\.[a-z]{2,}$")]
    private static partial Regex Pattern();

    /// <summary>Un correo con forma válida. Vacío no es válido.</summary>
    public static bool IsValid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && Pattern().IsMatch(value.Trim().ToLowerInvariant());

    /// <summary>Vacío queda null; uno mal escrito se rechaza.</summary>
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return IsValid(value) ? value.Trim().ToLowerInvariant()
            : throw new DomainException("email.invalid", "Correo no válido (ejemplo: nombre@dominio.com).");
    }

    /// <summary>Como <see cref="Normalize"/>, pero uno mal escrito queda null en vez de rechazarse.</summary>
    public static string? NormalizeOrNull(string? value) =>
        IsValid(value) ? value!.Trim().ToLowerInvariant() : null;
}

/// <summary>Teléfonos: solo se guardan los números (entre 7 y 15); se toleran espacios, paréntesis, guiones y puntos.</summary>
public static class Phones
{
    /// <summary>Vacío queda null; si viene, debe ser un teléfono válido. <paramref name="label"/> encabeza el error ("El teléfono").</summary>
    public static string? Require(string? value, string label)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var rest = value.Where(c => !char.IsWhiteSpace(c) && c is not ('(' or ')' or '-' or '.')).ToArray();
        if (!rest.All(char.IsAsciiDigit))
            throw new DomainException("phone.invalid", $"{label} solo puede tener números.");
        if (rest.Length is < 7 or > 15)
            throw new DomainException("phone.length", $"{label} debe tener entre 7 y 15 números.");
        return new string(rest);
    }
}

/// <summary>Identificación tributaria (NIT): sus dígitos y el dígito de verificación.</summary>
public static class TaxIds
{
    /// <summary>Los dígitos del número antes del guion del dígito de verificación: "900.123.456-7" da "900123456".</summary>
    public static string Digits(string? taxId)
    {
        var value = taxId ?? string.Empty;
        var body = value.IndexOf('-') is > 0 and var i ? value[..i] : value;
        return new string(body.Where(char.IsAsciiDigit).ToArray());
    }

    /// <summary>Dígito de verificación módulo 11 de la DIAN sobre los dígitos del NIT.</summary>
    public static int CheckDigit(string nit)
    {
        int[] primes = [3, 7, 13, 17, 19, 23, 29, 37, 41, 43, 47, 53, 59, 67, 71];
        var digits = Digits(nit);
        var sum = 0;
        for (var k = 0; k < digits.Length && k < primes.Length; k++)
            sum += (digits[^(k + 1)] - '0') * primes[k];
        var r = sum % 11;
        return r <= 1 ? r : 11 - r;
    }
}
