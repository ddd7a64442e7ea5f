using Lanverex.Application.Admin;
using Lanverex.Application.Admin.Erp;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints del backoffice admin — trasladados de los resolvers de GraphQL
/// (migración de lectura GraphQL→REST). Mismo contrato de resultado
/// que cablea la UI del kiosco vía HTTP/BFF.
/// </summary>
public static class AdminEndpoints
{
    public static IEndpointRouteBuilder MapAdminEndpoints(this IEndpointRouteBuilder routes)
    {
        // GET /api/admin/attendance-records — una página + totals de TODA la tabla
        // (FilterablePageResult<AttendanceRecordRow>)
        routes.MapGet("/api/admin/attendance-records", static async (
            AdminService admin,
            AdminRecordFilter? filter,
            CancellationToken ct) =>
            await admin.ListAttendanceRecordsAsync(filter, ct));

        // PUT /api/admin/attendance-records/{id} — actualiza un registro de asistencia; el
        // auditable_type/auditable_id de la fila auditoría quedan = (attendance_record, {id}).
        routes.MapPut("/api/admin/attendance-records/{id:long}", static async (
            int id,
            EditAttendanceRecordRequest request,
            HttpContext http,
            AdminService admin,
            ActorResolver actor,
            CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(await admin.EditAttendanceRecordAsync(id, request,
                    ActorContext.FromPrincipal(http.User, actor(http.User)), ct,
                    AuditEvidenceMapper.FromRequest(http.Request)));
            }
            catch (ArgumentOutOfRangeException ex)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
        });

        // GET /api/admin/admin-users — mapeo AdminUser↔employee, ranking
        // (fullName, codigo) por match (m.employee.name y m.codigo, no parámetros)
        routes.MapGet("/api/admin/admin-users", static async (
            AdminService admin,
            string? q,
            CancellationToken ct) =>
            await admin.ListAdminUsersAsync(q, ct));

        // PUT /api/admin/users/{id}/username — mutación del username del usuario
        // (suplanta los antiguos useradmin/username y /api/admin/admin-users/{id}).
        routes.MapPut("/api/admin/users/{id:long}/username", SetUserUsernameEndpoint);

        // GET /api/admin/permissions/by-kind — agrupa Permission.All2026 por
        // PermissionKind + resuelve will_create_company_id por permiso (mismo
        // nombre en 2+ companies → marca para el admin). Se
        // desacopló de /api/admin/roles: ahora sirve también a /admin/permissions
        // standalone (sección del sidebar).
        routes.MapGet("/api/admin/permissions/by-kind", static async (
            AdminService admin,
            CancellationToken ct) =>
            await admin.GetPermissionsByKindAsync(ct));

        // GET /api/admin/companies — toda la escena del permisero: companies +
        // model_permission[] + model_role_company[] + model_menu_admin[] + admin_users[]
        // (count de status='active' por company)
        routes.MapGet("/api/admin/companies", static (
            AdminService admin,
            CancellationToken ct) =>
            admin.GetCompaniesScene(ct));

        // GET /api/admin/role — toda la escena del roleior (supersede al plural histórico).
        // 503 controlado sin BD.
        routes.MapGet("/api/admin/role", static (
            AdminService admin,
            CancellationToken ct) =>
            admin.GetRolesScene(ct));

        // GET /api/admin/erp-capabilities — contrato estable para que
        // Config of Country invoque acciones CAPCAJA sin acoplarse a tablas.
        routes.MapGet("/api/admin/erp-capabilities", static (
            AdminService admin,
            CancellationToken ct) =>
            admin.GetErpAppCapabilitiesAsync(ct));

        routes.MapGet("/api/admin/erp-dte-outbox", static (
            AdminService admin,
            AdminRecordFilter? filter,
            CancellationToken ct) =>
            admin.ListErpDteOutboxAsync(filter, ct));

        routes.MapPost("/api/erp/dte-outbox/{id:int}/erp-ack", static async (
            int id,
            AcknowledgeErpDteDeliveryRequest request,
            HttpContext http,
            AdminService admin,
            ActorResolver actor,
            CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(await admin.AcknowledgeErpDteDeliveryAsync(
                    id,
                    request,
                    ActorContext.FromPrincipal(http.User, actor(http.User)),
                    ct))
;
            }
            catch (ArgumentOutOfRangeException ex) when (ex.ParamName == nameof(request.ErpDocumentId))
            {
                return Results.BadRequest(new { message = ex.Message });
            }
        });

        return routes;
    }

    /// <summary>Cambia el username del usuario <paramref name="id"/>.</summary>
    private static async Task<IResult> SetUserUsernameEndpoint(
        long id,
        SetUsernameRequest request,
        HttpContext http,
        AdminService admin,
        ActorResolver actor,
        CancellationToken ct) =>
        await admin.SetUserUsernameAsync(id, request, ActorContext.FromPrincipal(http.User, actor(http.User)), ct);
}
