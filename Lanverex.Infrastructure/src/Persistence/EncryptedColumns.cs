using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Npgsql;

namespace Lanverex.Infrastructure.Persistence;

/// <summary>
/// Datos personales que el sistema cifra al guardarlos: cada columna marcada se escribe cifrada con la clave de la instalación y se
/// descifra al leerla desde la aplicación.
/// </summary>
public static class EncryptedColumns
{
    /// <summary>
    /// A property counts as encrypted only when this annotation holds exactly true.
    /// </summary>
    private const string Annotation = "Lanverex:Encrypted";

    // El valor cifrado se guarda en base64 y tiene al menos esta cantidad de caracteres; un dato más corto se trata como dato en claro.
    private const int MinCipherLength = 40;

    /// <summary>Marca la columna para que EF Core la cifre al escribir y la descifre al leer, como columna `text` con la intercalación
    /// "C" del motor.</summary>
    public static PropertyBuilder<string?> IsEncrypted(this PropertyBuilder<string?> property)
        => property.HasColumnType("text").UseCollation("C").HasAnnotation(Annotation, true);

    /// <summary>
    /// Recorre el modelo y pone el convertidor común sobre toda propiedad marcada; sin protector se usa uno de diseño que no cifra nada.
    /// </summary>
    internal static void Apply(ModelBuilder b, ISecretProtector? protector)
    {
        // One converter instance serves every marked property. With no protector the model still
        // gets its storage shape, but any real read or write of a marked value throws.
        var converter = new EncryptedStringConverter(protector ?? DesignTimeProtector.Instance);
        foreach (var property in Marked(b.Model))
        {
            property.SetValueConverter(converter);
        }
    }

    /// <summary>Resumen del modelo para el Panel: cuántas columnas y tablas van cifradas, sin exponer valores.</summary>
    public static DatabaseEncryptionDto Describe(IModel model)
    {
        // Entries read "table.column" and are sorted, so the summary list keeps the same order
        // whatever order the model yields them in.
        var columns = Marked(model)
            .Select(p => $"{p.DeclaringType.GetTableName()}.{p.GetColumnName()}")
            .Order()
            .ToList();
        return new DatabaseEncryptionDto(columns.Count, columns,
            $"Datos sensibles cifrados por la aplicación: {columns.Count} columnas "
            + "(cuentas bancarias y contacto de los empleados, teléfono y dirección de los clientes, huellas de los usuarios y contacto de quienes piden "
            + "información sobre sus datos). Los secretos de facturación electrónica, correo y WhatsApp también se guardan cifrados.");
    }

    /// <summary>
    /// This mutable overload is for model building; the IModel overload below serves the summary
    /// and the migration.
    /// </summary>
    private static IEnumerable<IMutableProperty> Marked(IMutableModel model)
        => model.GetEntityTypes().SelectMany(t => t.GetDeclaredProperties())
            .Where(p => p.FindAnnotation(Annotation)?.Value is true);

    private static IEnumerable<IProperty> Marked(IModel model)
        => model.GetEntityTypes().SelectMany(t => t.GetDeclaredProperties())
            .Where(p => p.FindAnnotation(Annotation)?.Value is true);

    /// <summary>Lo que ya está cifrado por la aplicación: un texto base64 válido y no muy corto; un dato en claro casi siempre falla en
    /// alguno de estos criterios y se usa tal cual.</summary>
    internal static bool LooksEncrypted(string value)
        => value.Length >= MinCipherLength && value.Length % 4 == 0
           && Convert.TryFromBase64String(value, new byte[value.Length], out _);

    /// <summary>Deja el dato como está si no parece cifrado por la aplicación; si lo está, lo descifra con la clave de la instalación.</summary>
    private static string? Read(ISecretProtector protector, string? value)
        => !LooksEncrypted(value!) ? value : protector.Unprotect(value!);

    /// <summary>
    /// Recorre las tablas que van cifradas y vuelve a guardar cifrado todo lo que todavía está en claro. Lee solo los valores que no
    /// parecen cifrados, así que si ya no queda nada en claro no cambia nada. Devuelve cuántos valores cifró.
    /// </summary>
    internal static async Task<int> EncryptPlainValuesAsync(LanverexDbContext db, CancellationToken ct)
    {
        // Without a protector nothing can be encrypted, so this returns before touching the
        // connection.
        var protector = db.Protector;
        if (protector is null)
        {
            return 0;
        }

        var connection = db.Database.GetDbConnection();
        // Only a connection opened here is closed at the end; one the caller already had open
        // stays open.
        var openedHere = connection.State != System.Data.ConnectionState.Open;
        if (openedHere)
        {
            await connection.OpenAsync(ct);
        }

        var migrated = 0;
        try
        {
            foreach (var property in Marked(db.Model))
            {
                // El nombre real de la tabla y de la columna sale del modelo; solo se tratan tablas con clave primaria simple.
                var owner = property.DeclaringType.ContainingEntityType;
                var table = owner.GetTableName();
                var key = owner.FindPrimaryKey()?.Properties;
                // Rows are updated by a single key column, so keyless tables and composite keys
                // are skipped.
                if (table is null || key is null || key.Count != 1)
                {
                    continue;
                }

                var schema = owner.GetSchema();
                var qualifiedTable = schema is null ? $"\"{table}\"" : $"\"{schema}\".\"{table}\"";
                // Names are resolved against this table, since a property can map to different
                // column names per store object.
                var storeObject = StoreObjectIdentifier.Table(table, schema);
                var column = property.GetColumnName(storeObject);
                var keyColumn = key[0].GetColumnName(storeObject);
                if (column is null || keyColumn is null)
                {
                    continue;
                }

                // Rows are collected first because the open reader keeps the connection busy, and
                // Npgsql runs no second command on it until the reader is disposed.
                var pending = new List<(object Key, string Clear)>();
                await using (var read = connection.CreateCommand())
                {
                    // Solo se leen los valores cortos o que no son base64: el dato cifrado es largo y en base64, así que queda
                    // fuera ya en el motor.
                    read.CommandText = $"SELECT \"{keyColumn}\", \"{column}\" FROM {qualifiedTable} WHERE \"{column}\" IS NOT NULL "
                        + $"AND (length(\"{column}\") < {MinCipherLength} OR \"{column}\" !~ '^[A-Za-z0-9+/]+={{0,2}}$')";
                    await using var reader = await read.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                    {
                        var clear = reader.GetString(1);
                        // The converter's own test has the last word. Only values it would hand
                        // back unchanged get encrypted, so nothing is encrypted twice.
                        if (!LooksEncrypted(clear))
                        {
                            pending.Add((reader.GetValue(0), clear));
                        }
                    }
                }

                // A rerun is harmless: values already encrypted are filtered out, so only what is
                // still clear is read again.
                foreach (var row in pending)
                {
                    await using var update = connection.CreateCommand();
                    update.CommandText = $"UPDATE {qualifiedTable} SET \"{column}\" = @v WHERE \"{keyColumn}\" = @id";
                    // El valor cifrado y la clave de la fila van como parámetros.
                    var valueParameter = update.CreateParameter();
                    valueParameter.ParameterName = "v";
                    valueParameter.Value = protector.Protect(row.Clear);
                    update.Parameters.Add(valueParameter);
                    var keyParameter = update.CreateParameter();
                    keyParameter.ParameterName = "id";
                    keyParameter.Value = row.Key;
                    update.Parameters.Add(keyParameter);
                    await update.ExecuteNonQueryAsync(ct);
                }

                // This counts rows sent for update, not the rows each UPDATE reported as changed.
                migrated += pending.Count;
            }
        }
        finally
        {
            if (openedHere)
            {
                await connection.CloseAsync();
            }
        }

        return migrated;
    }

    /// <summary>El cifrado de la aplicación, por la transformación común: EF Core deja el valor tal cual si es null.</summary>
    private sealed class EncryptedStringConverter(ISecretProtector protector)
        : ValueConverter<string?, string?>(v => protector.Protect(v!), v => Read(protector, v));

    /// <summary>
    /// Para cuando el modelo se construye sin la clave de la instalación: el convertidor solo describe cómo se guarda en la base, y
    /// cualquier intento de cifrar o descifrar falla.
    /// </summary>
    private sealed class DesignTimeProtector : ISecretProtector
    {
        /// <summary>
        /// The class has no state, so one shared instance serves every model built without a key.
        /// </summary>
        public static readonly DesignTimeProtector Instance = new();

        /// <summary>Sin la clave de la instalación no se cifra nada.</summary>
        public string Protect(string plain) => throw new InvalidOperationException("Sin la clave de la instalación no se cifran datos.");

        /// <summary>Sin la clave de la instalación no se descifra nada.</summary>
        public string Unprotect(string protectedValue) => throw new InvalidOperationException("Sin la clave de la instalación no se descifran datos.");
    }
}
