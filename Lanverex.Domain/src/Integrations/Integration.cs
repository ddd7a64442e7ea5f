using Lanverex.Domain.Common;

namespace Lanverex.Domain.Integrations;

/// <summary>Permisos que una integración puede pedir al tenant.</summary>
public static class IntegrationScopes
{
    public const string CatalogRead = "catalogo.leer";
    public const string InventoryRead = "inventario.leer";
    public const string InventoryMove = "inventario.mover";

    /// <summary>
    /// The order of this list is the canonical order in which Update stores scopes.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [CatalogRead, InventoryRead, InventoryMove];
}

/// <summary>
/// Integración de un tercero (tienda web, ERP externo): opera SIEMPRE como un usuario
/// operador, nunca como dueño — queda trazada en el historial de quién hizo qué. Su llave
/// se guarda solo como hash; en claro se muestra UNA vez al crearla o rotarla y no se
/// puede recuperar después.
/// </summary>
public partial class Integration : Entity
{
    public const int MaxRatePerMinute = 1000;
    public const int DefaultRatePerMinute = 120;

    private Integration()
    {
        Name = string.Empty;
        KeyHash = string.Empty; // Silencia CS8618 cuando EF hidrata la entidad.
        KeyPrefix = string.Empty;
        Scopes = string.Empty;
    }

    public Integration(string name, Guid userId, DateTime nowUtc)
    {
        Name = string.Empty; // Silencios de CS8618 hasta Update, que sí lo valida.
        KeyHash = string.Empty;
        KeyPrefix = string.Empty;
        Scopes = string.Empty;
        UserId = userId;
        CreatedUtc = nowUtc;
        IsActive = true;
        // New integrations start read-only at 120 requests per minute. Moving stock has to be
        // granted through Update.
        Update(name, [IntegrationScopes.CatalogRead, IntegrationScopes.InventoryRead],
            warehouses: null, priceListId: null, ratePerMinute: DefaultRatePerMinute);
    }

    public string Name { get; private set; }

    /// <summary>Operador mediante el cual actúa: sus cambios quedan a su nombre en el histórico.</summary>
    public Guid UserId { get; private set; }

    public string KeyHash { get; private set; }
    public string KeyPrefix { get; private set; }

    /// <summary>
    /// Llave anterior mientras dura la ventana de gracia de una rotación (nulo cuando no hay).
    /// Solo se conserva si se pidió; sin ventana, rotar invalida la llave vieja al instante.
    /// </summary>
    public string? PreviousKeyHash { get; private set; }

    public DateTime? PreviousKeyExpiresUtc { get; private set; }

    /// <summary>Permisos separados por coma; usar ScopeList para leerlos y siempre validar con esa.</summary>
    public string Scopes { get; private set; }

    /// <summary>
    /// Bodegas a las que la integración ve y desde las que mueve mercancía: separadas por
    /// coma o NULO = todas.
    /// </summary>
    public string? WarehouseIds { get; private set; }

    /// <summary>Lista de precios desde la que responde el catálogo (nulo = la de venta por defecto).</summary>
    public Guid? PriceListId { get; private set; }

    public int RatePerMinute { get; private set; }
    public bool IsActive { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    public DateTime? LastUsedUtc { get; private set; }
    public DateTime? RevokedUtc { get; private set; }
    public bool IsRevoked => RevokedUtc is not null;

    /// <summary>
    /// With RemoveEmptyEntries, an empty Scopes string yields an empty list.
    /// </summary>
    public IReadOnlyList<string> ScopeList =>
        Scopes.Split(',', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Bodegas permitidas. Vacía con WarehouseIds nulo = todas; con WarehouseIds vacío = ninguna.</summary>
    public IReadOnlyList<Guid> WarehouseList =>
        (WarehouseIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(Guid.Parse)
            .ToList();

    public bool Allows(string scope) => ScopeList.Contains(scope);

    /// <summary>La lista de precios de una integración borrada vuelve a la de venta por defecto.</summary>
    public void ClearPriceList() => PriceListId = null;

    /// <summary>Una bodega borrada sale de la lista: las que queden siguen operando.</summary>
    public void RemoveWarehouse(Guid warehouseId)
    {
        var rest = WarehouseList.Where(w => w != warehouseId).ToList();
        // Removing the only listed warehouse leaves an empty string, which AllowsWarehouse reads
        // as no warehouse; a null field (every warehouse) stays null.
        WarehouseIds = WarehouseIds is null ? null : string.Join(',', rest);
    }

    /// <summary>Sin lista de bodegas, ve y opera en todas.</summary>
    public bool AllowsWarehouse(Guid warehouseId) =>
        WarehouseIds is null || WarehouseList.Contains(warehouseId);

    public void Update(string name, IEnumerable<string> scopes, IEnumerable<Guid>? warehouses,
        Guid? priceListId, int ratePerMinute)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("integration.name_required", "La integración necesita un nombre.");

        // Scopes are trimmed and lower-cased before the check, and duplicates collapse into one.
        var wanted = scopes.Select(s => s.Trim().ToLowerInvariant()).Distinct().ToList();
        if (wanted.Count == 0)
            throw new DomainException("integration.scopes_required", "Elija al menos un permiso para la integración.");
        var unknown = wanted.FirstOrDefault(s => !IntegrationScopes.All.Contains(s));
        if (unknown is not null)
            throw new DomainException("integration.scope_unknown", $"Permiso desconocido: {unknown}.");
        if (ratePerMinute is < 1 or > MaxRatePerMinute)
            throw new DomainException("integration.rate", $"El límite debe estar entre 1 y {MaxRatePerMinute} peticiones por minuto.");

        // Nulo o vacía = todas.
        var wh = warehouses?.Distinct().ToList();
        // The trimmed name is silently cut to 60 characters.
        Name = name.Trim().Length > 60 ? name.Trim()[..60] : name.Trim();
        // Input order is ignored: ["inventario.mover", "catalogo.leer"] is stored as
        // "catalogo.leer,inventario.mover".
        Scopes = string.Join(',', IntegrationScopes.All.Where(wanted.Contains)); // orden canónico
        WarehouseIds = wh is { Count: > 0 } ? string.Join(',', wh) : null;
        PriceListId = priceListId;
        RatePerMinute = ratePerMinute;
    }

    /// <summary>
    /// Guarda la llave nueva. Con ventana de gracia, la llave activa se pasa a previa con
    /// su caducidad (una sola retención: si ya había una anterior en gracia, se pierde).
    /// </summary>
    public void SetKey(string hash, string prefix, DateTime? keepPreviousUntilUtc = null)
    {
        EnsureNotRevoked();

        // The first key has nothing to keep. Without a grace window, a previous key still in grace
        // is discarded too.
        if (keepPreviousUntilUtc is { } until && KeyHash.Length > 0)
        {
            PreviousKeyHash = KeyHash;
            PreviousKeyExpiresUtc = until;
        }
        else
        {
            PreviousKeyHash = null;
            PreviousKeyExpiresUtc = null;
        }

        KeyHash = hash;
        KeyPrefix = prefix;
    }

    /// <summary>La llave presentada (ya hasheada) es la vigente o la previa en ventana de gracia.</summary>
    public bool Accepts(string hash, DateTime nowUtc) =>
        !IsRevoked && IsActive && (hash == KeyHash ||
            (PreviousKeyHash is not null && hash == PreviousKeyHash &&
             PreviousKeyExpiresUtc is { } e && e > nowUtc));

    public void SetActive(bool active)
    {
        // Once an integration is revoked it can never be reactivated.
        EnsureNotRevoked();
        IsActive = active;
    }

    /// <summary>Revocar mata también la ventana de gracia: la llave vieja deja de valer ya.</summary>
    public void Revoke(DateTime nowUtc)
    {
        // ??= keeps the first revocation time when Revoke is called again.
        RevokedUtc ??= nowUtc;
        IsActive = false;
        PreviousKeyHash = null;
        PreviousKeyExpiresUtc = null;
    }

    /// <summary>Anota el uso como mucho una vez por minuto. True si toca persistirlo.</summary>
    public bool Touch(DateTime nowUtc)
    {
        // A use 40 seconds after the last recorded one returns false; a use 60 seconds or more
        // after it is recorded.
        if (LastUsedUtc is { } last && nowUtc - last < TimeSpan.FromMinutes(1))
            return false;
        LastUsedUtc = nowUtc;
        return true;
    }

    private void EnsureNotRevoked()
    {
        if (IsRevoked)
            throw new DomainException("integration.revoked", "La integración fue revocada: cree una nueva.");
    }
}

/// <summary>
/// Respuesta ya entregada a una escritura con su Idempotency-Key: si el cliente reintenta
/// con la misma llave, se repite ESTA respuesta en vez de mover el stock dos veces. Los
/// movimientos son inmutables (nunca se corrigen por UPDATE), así que repetir sería doble
/// stock silencioso. Se conservan durante Lifetime.
/// </summary>
public class IdempotencyRecord
{
    private IdempotencyRecord()
    {
        Key = string.Empty; // Silencios de CS8618 hasta el constructor o EF los puebla.
        RequestHash = string.Empty;
        Response = string.Empty;
    }

    public IdempotencyRecord(Guid integrationId, string key, string requestHash,
        int statusCode, string response, DateTime nowUtc)
    {
        IntegrationId = integrationId;
        Key = key;
        RequestHash = requestHash;
        StatusCode = statusCode;
        Response = response;
        CreatedUtc = nowUtc;
    }

    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);

    public Guid IntegrationId { get; private set; }
    public string Key { get; private set; }
    public string RequestHash { get; private set; }
    public int StatusCode { get; private set; }
    public string Response { get; private set; }
    public DateTime CreatedUtc { get; private set; }

    /// <summary>
    /// Only the status and the response change; Key and RequestHash stay as first recorded.
    /// </summary>
    public void Complete(int statusCode, string response)
    {
        StatusCode = statusCode;
        Response = response;
    }
}

/// <summary>
/// Peticiones de una integración en un día UTC: uso real consultable + base del cupo.
/// </summary>
public class IntegrationUsage
{
    private IntegrationUsage()
    {
    }

    public IntegrationUsage(Guid integrationId, DateOnly day)
    {
        // Both counters start at zero for the day.
        IntegrationId = integrationId;
        Day = day;
    }

    public Guid IntegrationId { get; private set; }
    public DateOnly Day { get; private set; }
    public int Reads { get; private set; }
    public int Writes { get; private set; }
}
