using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
namespace Lanverex.Server.Hosting;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Common;

/// <summary>
/// The name and server id of the tenant this deployment serves, looked up once and then
/// reused for a minute.
/// </summary>
public sealed class ServerIdentity(
    IServiceScopeFactory scopes,
    ILogger<ServerIdentity> logger,
    IOptions<ServerOptions> server)
{
    private static readonly TimeSpan Refresh = TimeSpan.FromMinutes(1);
    private (string Name, string ServerId) _current;
    /// <summary>
    /// MinValue makes the first call load.
    /// </summary>
    private DateTime _loadedUtc = DateTime.MinValue;
    public async Task<(string Name, string ServerId)> GetAsync(CancellationToken ct = default)
    {
        // Within a minute of the last successful load, the cached pair is returned without
        // touching the database.
        if (DateTime.UtcNow - _loadedUtc < Refresh) return _current;
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            var data = scope.ServiceProvider.GetRequiredService<IDataStore>();
            var business = await data.FirstOrDefaultAsync(
                data.Query<BusinessProfile>().OrderBy(b => b.Id), ct);
            _current = business is null
                ? (null, null)
                : (business.Name, Hash(business.Id, server.Value.Company));
            _loadedUtc = DateTime.UtcNow;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogDebug(ex, "No se pudo leer la identidad del servidor");
        }
        return _current;
    }
    /// <summary>
    /// The id's SOURCE grew, and every id already handed out must not change with it.
    /// </summary>
    internal static string Hash(Guid businessId, string? company = null) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.IsNullOrWhiteSpace(company)
            ? $"lanverex.server-id:{businessId:N}"
            : $"lanverex.server-id:{businessId:N}:{company}")))[..16];
}
