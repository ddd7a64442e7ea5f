/*
 * Company route constants; Item holds a {code} placeholder for one company's admin endpoint.
 */
namespace Lanverex.Contracts;

public static class CompanyRoutes
{
    public const string Public = "api/v1/empresas";
    public const string Admin = "api/v1/empresas/admin";
    public const string Item = "api/v1/empresas/admin/{code}";
    public const string MainCode = "principal";
}
