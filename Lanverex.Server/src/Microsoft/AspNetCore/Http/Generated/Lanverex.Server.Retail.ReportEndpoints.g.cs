#pragma warning disable
namespace Microsoft.AspNetCore.Http.Generated
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Claims;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using System.Linq.Expressions;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Antiforgery;
    using Microsoft.AspNetCore.Diagnostics;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.HttpResults;
    using Microsoft.AspNetCore.Http.Json;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.AspNetCore.Routing.Patterns;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.ModelBinding;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Primitives;
    using Microsoft.AspNetCore.Http.Metadata;

    internal static partial class aq
    {
        private sealed partial class uq
        {
            internal async global::System.Threading.Tasks.Task nue(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;

                // Endpoint parameters
                var fromValue = from_RouteOrQueryResolver(httpContext);
                if (fromValue.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("DateOnly", "from", "route or query string");
                }
                var from_local = (string)fromValue;
                if (!global::System.DateOnly.TryParse(from_local, global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var from_local_local) && !string.IsNullOrEmpty(from_local))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("DateOnly", "from", from_local);
                    wasParamCheckFailure = true;
                }
                var toValue = to_RouteOrQueryResolver(httpContext);
                if (toValue.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("DateOnly", "to", "route or query string");
                }
                var to_local = (string)toValue;
                if (!global::System.DateOnly.TryParse(to_local, global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var to_local_local) && !string.IsNullOrEmpty(to_local))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("DateOnly", "to", to_local);
                    wasParamCheckFailure = true;
                }
                var groupingValue = grouping_RouteOrQueryResolver(httpContext);
                var grouping_local = groupingValue.Count > 0 ? (string)groupingValue : null;
                global::System.Nullable<global::Lanverex.Contracts.SalesGrouping> grouping_local_local = default;

                if (global::System.Enum.TryParse<global::Lanverex.Contracts.SalesGrouping>(grouping_local, out var grouping_local_localLocal1))
                {
                    grouping_local_local = (global::Lanverex.Contracts.SalesGrouping)grouping_local_localLocal1;
                }
                else if (string.IsNullOrEmpty(grouping_local))
                {
                    grouping_local_local = default(global::Lanverex.Contracts.SalesGrouping?);
                }
                else
                {
                    wasParamCheckFailure = true;
                }
                var branchIdValue = branchId_RouteOrQueryResolver(httpContext);
                var branchId_local = branchIdValue.Count > 0 ? (string)branchIdValue : null;
                global::System.Nullable<global::System.Guid> branchId_local_local = default;

                if (global::System.Guid.TryParse(branchId_local, global::System.Globalization.CultureInfo.InvariantCulture, out var branchId_local_localLocal1))
                {
                    branchId_local_local = (global::System.Guid?)branchId_local_localLocal1;
                }
                else if (string.IsNullOrEmpty(branchId_local))
                {
                    branchId_local_local = default(global::System.Guid?);
                }
                else
                {
                    wasParamCheckFailure = true;
                }
                var registerIdValue = registerId_RouteOrQueryResolver(httpContext);
                var registerId_local = registerIdValue.Count > 0 ? (string)registerIdValue : null;
                global::System.Nullable<global::System.Guid> registerId_local_local = default;

                if (global::System.Guid.TryParse(registerId_local, global::System.Globalization.CultureInfo.InvariantCulture, out var registerId_local_localLocal1))
                {
                    registerId_local_local = (global::System.Guid?)registerId_local_localLocal1;
                }
                else if (string.IsNullOrEmpty(registerId_local))
                {
                    registerId_local_local = default(global::System.Guid?);
                }
                else
                {
                    wasParamCheckFailure = true;
                }
                var sellerIdValue = sellerId_RouteOrQueryResolver(httpContext);
                var sellerId_local = sellerIdValue.Count > 0 ? (string)sellerIdValue : null;
                global::System.Nullable<global::System.Guid> sellerId_local_local = default;

                if (global::System.Guid.TryParse(sellerId_local, global::System.Globalization.CultureInfo.InvariantCulture, out var sellerId_local_localLocal1))
                {
                    sellerId_local_local = (global::System.Guid?)sellerId_local_localLocal1;
                }
                else if (string.IsNullOrEmpty(sellerId_local))
                {
                    sellerId_local_local = default(global::System.Guid?);
                }
                else
                {
                    wasParamCheckFailure = true;
                }
                var u_local = httpContext.User;
                var a_result = await a_JsonBodyOrServiceResolver(httpContext, false);
                if (!a_result.Item1)
                {
                    return;
                }
                var a_local = a_result.Item2;
                var s_result = await s_JsonBodyOrServiceResolver(httpContext, false);
                if (!s_result.Item1)
                {
                    return;
                }
                var s_local = s_result.Item2;
                var ct = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                var result = handler(from_local_local, to_local_local, grouping_local_local, branchId_local_local, registerId_local_local, sellerId_local_local, u_local, a_local, s_local, ct);
                var result0 = await result;
                await global::Microsoft.AspNetCore.Http.HttpResponseJsonExtensions.WriteAsJsonAsync<global::Lanverex.Contracts.SalesReportDto>(httpContext.Response, result0, responseJsonTypeInfo, default);
            }

            internal async global::System.Threading.Tasks.Task nuf(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;

                // Endpoint parameters
                var fromValue = from_RouteOrQueryResolver(httpContext);
                if (fromValue.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("DateOnly", "from", "route or query string");
                }
                var from_local = (string)fromValue;
                if (!global::System.DateOnly.TryParse(from_local, global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var from_local_local) && !string.IsNullOrEmpty(from_local))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("DateOnly", "from", from_local);
                    wasParamCheckFailure = true;
                }
                var toValue = to_RouteOrQueryResolver(httpContext);
                if (toValue.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("DateOnly", "to", "route or query string");
                }
                var to_local = (string)toValue;
                if (!global::System.DateOnly.TryParse(to_local, global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var to_local_local) && !string.IsNullOrEmpty(to_local))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("DateOnly", "to", to_local);
                    wasParamCheckFailure = true;
                }
                var groupingValue = grouping_RouteOrQueryResolver(httpContext);
                var grouping_local = groupingValue.Count > 0 ? (string)groupingValue : null;
                global::System.Nullable<global::Lanverex.Contracts.SalesGrouping> grouping_local_local = default;

                if (global::System.Enum.TryParse<global::Lanverex.Contracts.SalesGrouping>(grouping_local, out var grouping_local_localLocal1))
                {
                    grouping_local_local = (global::Lanverex.Contracts.SalesGrouping)grouping_local_localLocal1;
                }
                else if (string.IsNullOrEmpty(grouping_local))
                {
                    grouping_local_local = default(global::Lanverex.Contracts.SalesGrouping?);
                }
                else
                {
                    wasParamCheckFailure = true;
                }
                var branchIdValue = branchId_RouteOrQueryResolver(httpContext);
                var branchId_local = branchIdValue.Count > 0 ? (string)branchIdValue : null;
                global::System.Nullable<global::System.Guid> branchId_local_local = default;

                if (global::System.Guid.TryParse(branchId_local, global::System.Globalization.CultureInfo.InvariantCulture, out var branchId_local_localLocal1))
                {
                    branchId_local_local = (global::System.Guid?)branchId_local_localLocal1;
                }
                else if (string.IsNullOrEmpty(branchId_local))
                {
                    branchId_local_local = default(global::System.Guid?);
                }
                else
                {
                    wasParamCheckFailure = true;
                }
                var registerIdValue = registerId_RouteOrQueryResolver(httpContext);
                var registerId_local = registerIdValue.Count > 0 ? (string)registerIdValue : null;
                global::System.Nullable<global::System.Guid> registerId_local_local = default;

                if (global::System.Guid.TryParse(registerId_local, global::System.Globalization.CultureInfo.InvariantCulture, out var registerId_local_localLocal1))
                {
                    registerId_local_local = (global::System.Guid?)registerId_local_localLocal1;
                }
                else if (string.IsNullOrEmpty(registerId_local))
                {
                    registerId_local_local = default(global::System.Guid?);
                }
                else
                {
                    wasParamCheckFailure = true;
                }
                var sellerIdValue = sellerId_RouteOrQueryResolver(httpContext);
                var sellerId_local = sellerIdValue.Count > 0 ? (string)sellerIdValue : null;
                global::System.Nullable<global::System.Guid> sellerId_local_local = default;

                if (global::System.Guid.TryParse(sellerId_local, global::System.Globalization.CultureInfo.InvariantCulture, out var sellerId_local_localLocal1))
                {
                    sellerId_local_local = (global::System.Guid?)sellerId_local_localLocal1;
                }
                else if (string.IsNullOrEmpty(sellerId_local))
                {
                    sellerId_local_local = default(global::System.Guid?);
                }
                else
                {
                    wasParamCheckFailure = true;
                }
                var u_local = httpContext.User;
                var a_result = await a_JsonBodyOrServiceResolver(httpContext, false);
                if (!a_result.Item1)
                {
                    return;
                }
                var a_local = a_result.Item2;
                var s_result = await s_JsonBodyOrServiceResolver(httpContext, false);
                if (!s_result.Item1)
                {
                    return;
                }
                var s_local = s_result.Item2;
                var ct = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }
                var result = await filteredInvocation(new global::Microsoft.AspNetCore.Http.DefaultEndpointFilterInvocationContext(httpContext, new object[]{ from_local_local, to_local_local, grouping_local_local, branchId_local_local, registerId_local_local, sellerId_local_local, u_local, a_local, s_local, ct }));
                if (result != null)
                {
                    await aq.ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        private sealed class ur
        {
            public global::System.Func<global::System.DateOnly, global::System.DateOnly, bool?, global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.ReportService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<global::Lanverex.Contracts.TaxReportDto>> handler;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, global::Microsoft.Extensions.Primitives.StringValues> from_RouteOrQueryResolver;
            public ax logOrThrowExceptionHelper;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, global::Microsoft.Extensions.Primitives.StringValues> to_RouteOrQueryResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, global::Microsoft.Extensions.Primitives.StringValues> electronic_RouteOrQueryResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Server.Auth.ActorResolver)>> a_JsonBodyOrServiceResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Application.Retail.ReportService)>> s_JsonBodyOrServiceResolver;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanverex.Contracts.TaxReportDto> responseJsonTypeInfo;
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            public ur()
            {
            }

            internal async global::System.Threading.Tasks.ValueTask<object> nug(global::Microsoft.AspNetCore.Http.EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return global::Microsoft.AspNetCore.Http.Results.Empty;
                }
                var result = handler(ic.GetArgument<global::System.DateOnly>(0), ic.GetArgument<global::System.DateOnly>(1), ic.GetArgument<bool?>(2), ic.GetArgument<global::System.Security.Claims.ClaimsPrincipal>(3), ic.GetArgument<global::Lanverex.Server.Auth.ActorResolver>(4), ic.GetArgument<global::Lanverex.Application.Retail.ReportService>(5), ic.GetArgument<global::System.Threading.CancellationToken>(6));
                var result0 = await result;
                return result0;
            }

            internal async global::System.Threading.Tasks.Task nuh(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;

                // Endpoint parameters
                var fromValue = from_RouteOrQueryResolver(httpContext);
                if (fromValue.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("DateOnly", "from", "route or query string");
                }
                var from_local = (string)fromValue;
                if (!global::System.DateOnly.TryParse(from_local, global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var from_local_local) && !string.IsNullOrEmpty(from_local))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("DateOnly", "from", from_local);
                    wasParamCheckFailure = true;
                }
                var toValue = to_RouteOrQueryResolver(httpContext);
                if (toValue.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("DateOnly", "to", "route or query string");
                }
                var to_local = (string)toValue;
                if (!global::System.DateOnly.TryParse(to_local, global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var to_local_local) && !string.IsNullOrEmpty(to_local))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("DateOnly", "to", to_local);
                    wasParamCheckFailure = true;
                }
                var electronicValue = electronic_RouteOrQueryResolver(httpContext);
                var electronic_local = electronicValue.Count > 0 ? (string)electronicValue : null;
                global::System.Nullable<bool> electronic_local_local = default;

                if (aq.TryParseExplicit<bool>(electronic_local, global::System.Globalization.CultureInfo.InvariantCulture, out var electronic_local_localLocal1))
                {
                    electronic_local_local = (bool?)electronic_local_localLocal1;
                }
                else if (string.IsNullOrEmpty(electronic_local))
                {
                    electronic_local_local = default(bool?);
                }
                else
                {
                    wasParamCheckFailure = true;
                }
                var u_local = httpContext.User;
                var a_result = await a_JsonBodyOrServiceResolver(httpContext, false);
                if (!a_result.Item1)
                {
                    return;
                }
                var a_local = a_result.Item2;
                var s_result = await s_JsonBodyOrServiceResolver(httpContext, false);
                if (!s_result.Item1)
                {
                    return;
                }
                var s_local = s_result.Item2;
                var ct = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                var result = handler(from_local_local, to_local_local, electronic_local_local, u_local, a_local, s_local, ct);
                var result0 = await result;
                await global::Microsoft.AspNetCore.Http.HttpResponseJsonExtensions.WriteAsJsonAsync<global::Lanverex.Contracts.TaxReportDto>(httpContext.Response, result0, responseJsonTypeInfo, default);
            }

            internal async global::System.Threading.Tasks.Task nui(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;

                // Endpoint parameters
                var fromValue = from_RouteOrQueryResolver(httpContext);
                if (fromValue.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("DateOnly", "from", "route or query string");
                }
                var from_local = (string)fromValue;
                if (!global::System.DateOnly.TryParse(from_local, global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var from_local_local) && !string.IsNullOrEmpty(from_local))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("DateOnly", "from", from_local);
                    wasParamCheckFailure = true;
                }
                var toValue = to_RouteOrQueryResolver(httpContext);
                if (toValue.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("DateOnly", "to", "route or query string");
                }
                var to_local = (string)toValue;
                if (!global::System.DateOnly.TryParse(to_local, global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var to_local_local) && !string.IsNullOrEmpty(to_local))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("DateOnly", "to", to_local);
                    wasParamCheckFailure = true;
                }
                var electronicValue = electronic_RouteOrQueryResolver(httpContext);
                var electronic_local = electronicValue.Count > 0 ? (string)electronicValue : null;
                global::System.Nullable<bool> electronic_local_local = default;

                if (aq.TryParseExplicit<bool>(electronic_local, global::System.Globalization.CultureInfo.InvariantCulture, out var electronic_local_localLocal1))
                {
                    electronic_local_local = (bool?)electronic_local_localLocal1;
                }
                else if (string.IsNullOrEmpty(electronic_local))
                {
                    electronic_local_local = default(bool?);
                }
                else
                {
                    wasParamCheckFailure = true;
                }
                var u_local = httpContext.User;
                var a_result = await a_JsonBodyOrServiceResolver(httpContext, false);
                if (!a_result.Item1)
                {
                    return;
                }
                var a_local = a_result.Item2;
                var s_result = await s_JsonBodyOrServiceResolver(httpContext, false);
                if (!s_result.Item1)
                {
                    return;
                }
                var s_local = s_result.Item2;
                var ct = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }
                var result = await filteredInvocation(global::Microsoft.AspNetCore.Http.EndpointFilterInvocationContext.Create<global::System.DateOnly, global::System.DateOnly, bool?, global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.ReportService, global::System.Threading.CancellationToken>(httpContext, from_local_local, to_local_local, electronic_local_local, u_local, a_local, s_local, ct));
                if (result != null)
                {
                    await aq.ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        private sealed class us
        {
            public global::System.Func<global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.ReportService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<global::Lanverex.Contracts.DashboardDto>> handler;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Server.Auth.ActorResolver)>> a_JsonBodyOrServiceResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Application.Retail.ReportService)>> s_JsonBodyOrServiceResolver;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanverex.Contracts.DashboardDto> responseJsonTypeInfo;
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            public us()
            {
            }

            internal async global::System.Threading.Tasks.ValueTask<object> nuj(global::Microsoft.AspNetCore.Http.EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return global::Microsoft.AspNetCore.Http.Results.Empty;
                }
                var result = handler(ic.GetArgument<global::System.Security.Claims.ClaimsPrincipal>(0), ic.GetArgument<global::Lanverex.Server.Auth.ActorResolver>(1), ic.GetArgument<global::Lanverex.Application.Retail.ReportService>(2), ic.GetArgument<global::System.Threading.CancellationToken>(3));
                var result0 = await result;
                return result0;
            }

            internal async global::System.Threading.Tasks.Task nuk(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var u_local = httpContext.User;
                var a_result = await a_JsonBodyOrServiceResolver(httpContext, false);
                if (!a_result.Item1)
                {
                    return;
                }
                var a_local = a_result.Item2;
                var s_result = await s_JsonBodyOrServiceResolver(httpContext, false);
                if (!s_result.Item1)
                {
                    return;
                }
                var s_local = s_result.Item2;
                var ct = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                var result = handler(u_local, a_local, s_local, ct);
                var result0 = await result;
                await global::Microsoft.AspNetCore.Http.HttpResponseJsonExtensions.WriteAsJsonAsync<global::Lanverex.Contracts.DashboardDto>(httpContext.Response, result0, responseJsonTypeInfo, default);
            }

            internal async global::System.Threading.Tasks.Task nul(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var u_local = httpContext.User;
                var a_result = await a_JsonBodyOrServiceResolver(httpContext, false);
                if (!a_result.Item1)
                {
                    return;
                }
                var a_local = a_result.Item2;
                var s_result = await s_JsonBodyOrServiceResolver(httpContext, false);
                if (!s_result.Item1)
                {
                    return;
                }
                var s_local = s_result.Item2;
                var ct = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }
                var result = await filteredInvocation(global::Microsoft.AspNetCore.Http.EndpointFilterInvocationContext.Create<global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.ReportService, global::System.Threading.CancellationToken>(httpContext, u_local, a_local, s_local, ct));
                if (result != null)
                {
                    await aq.ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        private sealed partial class ut
        {
            public global::System.Func<global::System.DateOnly, global::System.DateOnly, int?, global::System.Guid?, global::System.Guid?, global::System.Guid?, global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.ProductReportService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<global::Lanverex.Contracts.BestSellersDto>> handler;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, global::Microsoft.Extensions.Primitives.StringValues> from_RouteOrQueryResolver;
            public ax logOrThrowExceptionHelper;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, global::Microsoft.Extensions.Primitives.StringValues> to_RouteOrQueryResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, global::Microsoft.Extensions.Primitives.StringValues> top_RouteOrQueryResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, global::Microsoft.Extensions.Primitives.StringValues> branchId_RouteOrQueryResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, global::Microsoft.Extensions.Primitives.StringValues> registerId_RouteOrQueryResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, global::Microsoft.Extensions.Primitives.StringValues> sellerId_RouteOrQueryResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Server.Auth.ActorResolver)>> a_JsonBodyOrServiceResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Application.Retail.ProductReportService)>> s_JsonBodyOrServiceResolver;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanverex.Contracts.BestSellersDto> responseJsonTypeInfo;
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            public ut()
            {
            }

            internal async global::System.Threading.Tasks.ValueTask<object> num(global::Microsoft.AspNetCore.Http.EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return global::Microsoft.AspNetCore.Http.Results.Empty;
                }
                var result = handler(ic.GetArgument<global::System.DateOnly>(0), ic.GetArgument<global::System.DateOnly>(1), ic.GetArgument<int?>(2), ic.GetArgument<global::System.Guid?>(3), ic.GetArgument<global::System.Guid?>(4), ic.GetArgument<global::System.Guid?>(5), ic.GetArgument<global::System.Security.Claims.ClaimsPrincipal>(6), ic.GetArgument<global::Lanverex.Server.Auth.ActorResolver>(7), ic.GetArgument<global::Lanverex.Application.Retail.ProductReportService>(8), ic.GetArgument<global::System.Threading.CancellationToken>(9));
                var result0 = await result;
                return result0;
            }
        }
    }
}
// <auto-generated/>
#pragma warning restore
