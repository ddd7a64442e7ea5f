namespace Lanverex.Contracts;

// Cajero para caja offline: una copia del hash de PIN del cajero, guardada para poder
// identificarlo (login local) y aplicar su máscara de permisos cuando el servidor no es
// alcanzable. Espejo en cliente de lo que produce `UserReadModel.BuildOfflineCashiersAsync`
// para pre-poblar `offline_cashiers`.
//
// Viaja el `UserId` (estable ante renombrado) y su `Name`, con el hash/salt del PIN en HEX
// para que la caja lo compare idéntico al legacy. `Permissions` va como lista de códigos en
// lugar de bitmask de 32 bits (ver `OfflinePermissionMask`), e `InactivityMinutes` viaja
// ya resuelto porque el servidor lo aplica al armar la copia según la jerarquía
// `User > Role > TenantFeature` y la caja lo aplica tal cual
// (ver `InactivityPolicy` y `UserReadModel.GetInactivityOverrideAsync`).
public sealed record OfflineCashierDto(
    Guid              UserId,
    string            Name,
    string            Salt,
    string            Hash,
    int               Iterations,
    DateTime          SavedUtc,
    int               InactivityMinutes,
    // Rol legible (`ApplicationRole.Name`) del cajero. Lo deriva el servidor al pre-poblar
    // y la caja persiste este valor en `offline_cashiers.Role`, para que
    // `AuthService.GetOfflineSession` arme `SessionDto.Role` también en la sesión offline.
    // Viaja como string (ver `RoleDto`), nunca como rol tipado.
    //
    // Default "" — caja vieja o pre-poblado en servidor nuevo contra una caja sin chequeo
    // de minUiVersion: recae en el comportamiento previo (sin Inicio). Construir sin rol
    // deliberadamente es un bug del caller, no una rama soportada.
    string                  Role            = "",
    // Dimensión "función" de la autorización offline, espejo en cliente del valor que el
    // servidor produce con `PermissionPolicy.EffectivePermissionsAsync` (0.4.52.0):
    // role-default + per-user grants − explicit local revokes. Códigos planos del catálogo
    // canónico (`Permissions.Catalog`)
    // — incluyendo, al menos, `SaleApply`, `ReportsView`, `ReportsViewGlobal` y `UsersManage`;
    // la caja no tiene una máscara de bits hardcodeada para estos.
    //
    // Lo aplica la caja (`AuthService.GetOfflineSession`) como rol *efectivo* para
    // `MenuVisibility.IsVisible`, en lugar de asumir el `Cashier = {CashRegister}` del rol — así
    // un otorgamiento per-user o un revoke local de un cajero en modo offline se refleja igual que
    // online.
    //
    // `null` (caja vieja o pre-poblado en un servidor anterior a esta metadata) recae
    // en `OfflinePermissionMask.DefaultFor(Role)`: el rol por defecto, sin variar dentro del
    // mismo nivel de schema.
    IReadOnlyList<string>?  Permissions     = null,
    // Tope de descuento por ítem (porcentaje) del cajero, espejo en cliente de la columna
    // `users.MaxDiscountPercent` del servidor (0.4.54.0). `0` = sin permiso, `100` = ilimitado
    // — el mismo cap que el servidor usa en `ApplyDiscount` (`maxDiscountPercent >= 100`).
    //
    // Default 0 — caja vieja o pre-poblado en un servidor anterior a esta columna:
    // recae en el default neutro (`UserEntity.MaxDiscountPercent` también arranca en 0);
    // la autoridad real es el servidor de todas formas, este campo solo hace que el cap se
    // vea también offline.
    decimal                 MaxDiscountPercent = 0m)
{
    /// <summary>
    /// Being a const, the value 30 is copied into each assembly that reads it when that assembly is
    /// compiled, so a change only reaches a consumer once it is rebuilt; two sides built against
    /// different values would disagree. As a static member it is not one of the record's positional
    /// fields, so it never travels inside a serialized OfflineCashierDto and plays no part in
    /// record equality or `with` copies. 30 days is 720 hours.
    /// </summary>
    public const int ValidDays = 30;
}
