using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql;

namespace Lanverex.Infrastructure.Persistence;

/// <summary>
/// Errores de la base traducidos a lenguaje de la operación: si llega un
/// duplicado, se devuelve un mensaje que explica qué pasó y qué hacer.
/// </summary>
public static class DatabaseErrors
{
    /// <summary>Una caja solo puede tener un turno Abierto (índice parcial único).</summary>
    public const string CashSessionOpenIndex = "ix_caja_turno_caja_id_estado";

    /// <summary>
    /// El nombre del índice único que se violó, o <c>null</c> si la excepción
    /// no es un duplicado de la base.
    /// </summary>
    public static string? UniqueConstraint(Exception exception)
    {
        // Walks InnerException because the PostgresException usually arrives wrapped, for example
        // inside EF's DbUpdateException.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } database)
            {
                // Returns an empty string when the server sent no constraint name, so callers can
                // still tell a duplicate ("") from a non-duplicate (null).
                return database.ConstraintName ?? "";
            }
        }

        return null;
    }

    /// <summary>
    /// Mensaje en lenguaje de la operación para un índice único violado: los
    /// conocidos a mano y, para el resto, uno armado con la columna del índice
    /// o uno genérico.
    /// </summary>
    public static string UniqueMessage(IModel? model, string? constraint)
    {
        if (constraint is not null && Known.TryGetValue(constraint, out var message))
        {
            return message;
        }

        // Finds the index by its database name across all mapped tables. A null model or
        // constraint gives no index and leads to the generic message.
        var index = constraint is not null && model is not null
            ? model.GetRelationalModel().Tables
                .SelectMany(t => t.Indexes)
                .FirstOrDefault(i => i.Name == constraint)?.MappedIndexes.FirstOrDefault()
            : null;
        var columns = index?.Properties
            .Where(p => p.Name is not ("DeletedUtc" or "Status" or "Kind") && !p.IsForeignKey())
            .ToList();
        // A specific message is built only when exactly one column remains; zero or several
        // columns fall back to the generic text.
        if (columns is [{ } column]
            && Demonstrative(LanverexDbContext.FieldLabel(column.Name)) is { } esa)
        {
            return $"Ya existe otro registro con {esa}. Revise que no esté repetido.";
        }

        return "Ya existe un registro con esos datos. Revise que no esté repetido e intente de nuevo.";
    }

    /// <summary>«La cédula» → «esa cédula».</summary>
    private static string? Demonstrative(string label)
    {
        // The label needs an article and a noun: "La cédula" becomes "esa cédula". A label with no
        // space or with another first word gives null.
        var space = label.IndexOf(' ');
        if (space < 0)
        {
            return null;
        }

        var noun = label[(space + 1)..];
        return label[..space] switch
        {
            "El" => "ese " + noun,
            "La" => "esa " + noun,
            "Los" => "esos " + noun,
            "Las" => "esas " + noun,
            _ => null,
        };
    }

    /// <summary>
    /// Keys must match the database index names exactly (ordinal). These texts take precedence over
    /// the model-derived message.
    /// </summary>
    private static readonly Dictionary<string, string> Known = new(StringComparer.Ordinal)
    {
        [CashSessionOpenIndex] = "Esta caja ya tiene un turno abierto. Actualice la pantalla para verlo.",
        ["ix_nomina_liquidacion_tipo_anio_mes_quincena"] = "Ese periodo ya tiene una nómina aprobada. Actualice la pantalla para verla.",
        ["ix_nomina_pago_linea_id"] = "Esa nómina ya se le pagó a este empleado. Actualice la pantalla para ver el pago.",
        ["ix_compra_proveedor_id_factura_referencia"] = "Esa factura de este proveedor ya se registró en otra compra. Si llegó más mercancía, corrija esa compra.",
        ["ix_inventario_conteo_bodega_id"] = "Esa bodega ya tiene un conteo abierto. Actualice la pantalla para verlo.",
    };
}
