using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace Lanverex.Infrastructure.Persistence;

/// <summary>
/// Resultado de verificar el encadenado de la bitácora: filas revisadas y,
/// si lo hay, el eslabón donde se rompe.
/// </summary>
public sealed record AuditChainCheck(long Checked, long? BrokenAt);

/// <summary>
/// Seals and verifies the chained audit log through functions in the lanverex schema; the chaining
/// itself is done in SQL.
/// </summary>
public sealed class AuditChain
{
    private readonly LanverexDbContext db;

    public AuditChain(LanverexDbContext db) => this.db = db;

    /// <summary>
    /// Sella hasta 5000 filas pendientes y devuelve cuántas selló (0 al día).
    /// </summary>
    public async Task<int> SealAsync(CancellationToken ct = default)
        => Convert.ToInt32(await this.ScalarAsync("SELECT lanverex.bitacora_sellar(5000)", ct));

    /// <summary>
    /// Recorre la bitácora sellada verificando cada eslabón. Borrar o alterar
    /// una fila rompe el encadenado de ella en adelante.
    /// </summary>
    public async Task<AuditChainCheck> VerifyAsync(CancellationToken ct = default)
    {
        return await this.WithConnectionAsync(async connection =>
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT revisados, rota_en FROM lanverex.bitacora_verificar()";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // bitacora_verificar returns a single row; rota_en is NULL when the whole chain is
            // intact.
            await reader.ReadAsync(ct);
            return new AuditChainCheck(reader.GetInt64(0), reader.IsDBNull(1) ? null : reader.GetInt64(1));
        }, ct);
    }

    private Task<object?> ScalarAsync(string sql, CancellationToken ct)
        => this.WithConnectionAsync(async connection =>
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            // ExecuteScalar returns the first column of the first row; SealAsync converts it to
            // int.
            return await cmd.ExecuteScalarAsync(ct);
        }, ct);

    private async Task<T> WithConnectionAsync<T>(Func<DbConnection, Task<T>> work, CancellationToken ct)
    {
        // Uses the DbContext's own connection. It is closed afterwards only if this method opened
        // it, so a connection the caller left open stays open.
        var connection = this.db.Database.GetDbConnection();
        var opened = connection.State != System.Data.ConnectionState.Open;
        if (opened)
        {
            await connection.OpenAsync(ct);
        }

        try
        {
            return await work(connection);
        }
        finally
        {
            if (opened)
            {
                await connection.CloseAsync();
            }
        }
    }
}
