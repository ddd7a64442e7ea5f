namespace Microsoft.AspNetCore.Http.Generated
{
    internal static partial class aq
    {
        private sealed partial class ta
        {
            /// <summary>
            /// Filtered path for applying a coupon to a sale. It binds the id, the
            /// ApplyCouponRequest body, the signed-in user, ActorResolver and PosService, then runs
            /// the endpoint filter pipeline. A bad id does not stop the other values from being
            /// bound. It is only recorded, and becomes status 400 just before the filters run.
            /// </summary>
            internal async global::System.Threading.Tasks.Task npm(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // An empty result means no id value was supplied at all.
                var id_RouteOrQueryRawValues = id_RouteOrQueryResolver(httpContext);
                if (id_RouteOrQueryRawValues.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "id", "route or query string");
                }

                // This conversion gives null for no values and joins several values with commas. A
                // repeated id therefore fails the Guid parse below and leads to 400.
                var id_RouteOrQueryRawValue = (string?)id_RouteOrQueryRawValues;

                // id
                if (!TryParseExplicit<global::System.Guid>(
                    id_RouteOrQueryRawValue,
                    global::System.Globalization.CultureInfo.InvariantCulture,
                    out var id_local) && !string.IsNullOrEmpty(id_RouteOrQueryRawValue))
                {
                    // A missing or empty value is not reported here, so a binding failure is
                    // logged only for a non-empty value that is not a Guid.
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "id", id_RouteOrQueryRawValue);
                    wasParamCheckFailure = true;
                }

                (var r_JsonBodyOrServiceWasParamChecked, var r_local) = await r_JsonBodyOrServiceResolver(httpContext, false);

                // A false flag ends the request at once. No later resolver runs, and this method
                // does not set the status code.
                if (!r_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                // Taken straight from the context with no check of its own, so it cannot end the
                // request early.
                var u_local = httpContext.User;

                (var a_JsonBodyOrServiceWasParamChecked, var a_local) = await a_JsonBodyOrServiceResolver(httpContext, false);

                if (!a_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                (var s_JsonBodyOrServiceWasParamChecked, var s_local) = await s_JsonBodyOrServiceResolver(httpContext, false);

                if (!s_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                // Passed to the handler so its work can stop when the client disconnects.
                var cancellationToken = httpContext.RequestAborted;

                // The status is set, but the filters still run. The innermost step sees 400 and
                // returns Results.Empty instead of calling the handler, so filters can still
                // observe the failure.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                // The order and type arguments here must match the GetArgument indices in the
                // innermost step. GetArgument casts by position, so a mismatch fails only at run
                // time.
                var result = await filteredInvocation(EndpointFilterInvocationContext.Create<global::System.Guid, global::Lanverex.Contracts.ApplyCouponRequest, global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.PosService, global::System.Threading.CancellationToken>(httpContext, id_local, r_local!, u_local, a_local!, s_local!, cancellationToken));
                // A filter may return null, and then nothing more is written here.
                if (result is not null)
                {
                    // The filter result is typed as object, so it is written through
                    // objectJsonTypeInfo and not through a handler-specific type.
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        /// <summary>
        /// Delegates for listing coupons. The handler takes the user, ActorResolver and
        /// CouponService and returns the coupon list. npo calls it directly, npp goes through the
        /// filters, and npn is the innermost filter step.
        /// </summary>
        private sealed class tb
        {
            public global::System.Func<global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.CouponService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Lanverex.Contracts.CouponDto>>> handler;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Server.Auth.ActorResolver?)>> a_JsonBodyOrServiceResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Application.Retail.CouponService?)>> s_JsonBodyOrServiceResolver;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanverex.Contracts.CouponDto>> responseJsonTypeInfo;
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object?> objectJsonTypeInfo;

            /// <summary>
            /// Innermost step of the filter pipeline. Arguments are read by position, so indices 0
            /// to 3 must follow the order given to EndpointFilterInvocationContext.Create in npp.
            /// </summary>
            internal async global::System.Threading.Tasks.ValueTask<object?> npn(global::Microsoft.AspNetCore.Http.EndpointFilterInvocationContext ic)
            {
                // Check if already determined to be a parameter check failure
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    // Results.Empty writes no body, so the client gets the earlier 400 with an
                    // empty response.
                    return Results.Empty;
                }

                // GetArgument casts each slot, so a wrong type at an index throws instead of
                // binding silently.
                var result = await handler(ic.GetArgument<global::System.Security.Claims.ClaimsPrincipal>(0), ic.GetArgument<global::Lanverex.Server.Auth.ActorResolver>(1), ic.GetArgument<global::Lanverex.Application.Retail.CouponService>(2), ic.GetArgument<global::System.Threading.CancellationToken>(3));
                return result;
            }

            /// <summary>
            /// Path used without filters. The handler is called directly, and the list is written
            /// with responseJsonTypeInfo.
            /// </summary>
            internal async global::System.Threading.Tasks.Task npo(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var u_local = httpContext.User;

                (var a_JsonBodyOrServiceWasParamChecked, var a_local) = await a_JsonBodyOrServiceResolver(httpContext, false);

                if (!a_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                (var s_JsonBodyOrServiceWasParamChecked, var s_local) = await s_JsonBodyOrServiceResolver(httpContext, false);

                if (!s_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                var cancellationToken = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                var result = await handler(u_local, a_local!, s_local!, cancellationToken);
                await WriteJsonResponseAsync(httpContext.Response, result, responseJsonTypeInfo);
            }

            /// <summary>
            /// Filtered path for listing coupons. No id or body is bound, so the only early exits
            /// are resolver failures.
            /// </summary>
            internal async global::System.Threading.Tasks.Task npp(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var u_local = httpContext.User;

                (var a_JsonBodyOrServiceWasParamChecked, var a_local) = await a_JsonBodyOrServiceResolver(httpContext, false);

                if (!a_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                (var s_JsonBodyOrServiceWasParamChecked, var s_local) = await s_JsonBodyOrServiceResolver(httpContext, false);

                if (!s_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                var cancellationToken = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                var result = await filteredInvocation(EndpointFilterInvocationContext.Create<global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.CouponService, global::System.Threading.CancellationToken>(httpContext, u_local, a_local!, s_local!, cancellationToken));
                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        /// <summary>
        /// Delegates for saving a coupon without an id. The handler takes SaveCouponRequest, the
        /// user, ActorResolver and CouponService and returns the saved CouponDto.
        /// </summary>
        private sealed class tc
        {
            public global::System.Func<global::Lanverex.Contracts.SaveCouponRequest, global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.CouponService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<global::Lanverex.Contracts.CouponDto>> handler;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Contracts.SaveCouponRequest?)>> r_JsonBodyOrServiceResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Server.Auth.ActorResolver?)>> a_JsonBodyOrServiceResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Application.Retail.CouponService?)>> s_JsonBodyOrServiceResolver;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanverex.Contracts.CouponDto> responseJsonTypeInfo;
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object?> objectJsonTypeInfo;

            internal async global::System.Threading.Tasks.ValueTask<object?> npq(global::Microsoft.AspNetCore.Http.EndpointFilterInvocationContext ic)
            {
                // Check if already determined to be a parameter check failure
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }

                // Index 0 is the request body because nps passes r_local first. The other indices
                // follow the handler's parameter order.
                var result = await handler(ic.GetArgument<global::Lanverex.Contracts.SaveCouponRequest>(0), ic.GetArgument<global::System.Security.Claims.ClaimsPrincipal>(1), ic.GetArgument<global::Lanverex.Server.Auth.ActorResolver>(2), ic.GetArgument<global::Lanverex.Application.Retail.CouponService>(3), ic.GetArgument<global::System.Threading.CancellationToken>(4));
                return result;
            }

            /// <summary>
            /// Unfiltered save path. The body is resolved before the user and services, so a body
            /// failure ends the request before any service is resolved.
            /// </summary>
            internal async global::System.Threading.Tasks.Task npr(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                (var r_JsonBodyOrServiceWasParamChecked, var r_local) = await r_JsonBodyOrServiceResolver(httpContext, false);

                if (!r_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                var u_local = httpContext.User;

                (var a_JsonBodyOrServiceWasParamChecked, var a_local) = await a_JsonBodyOrServiceResolver(httpContext, false);

                if (!a_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                (var s_JsonBodyOrServiceWasParamChecked, var s_local) = await s_JsonBodyOrServiceResolver(httpContext, false);

                if (!s_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                var cancellationToken = httpContext.RequestAborted;

                // Without filters, a check failure returns 400 at once and the handler is never
                // called.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                var result = await handler(r_local!, u_local, a_local!, s_local!, cancellationToken);
                // Serialized with the CouponDto metadata, which matches the handler's declared
                // return type.
                await global::Microsoft.AspNetCore.Http.HttpResponseJsonExtensions.WriteAsJsonAsync(httpContext.Response, result, responseJsonTypeInfo);
            }

            /// <summary>
            /// Filtered save path. It binds the same values in the same order as npr, then hands
            /// them to the filter pipeline.
            /// </summary>
            internal async global::System.Threading.Tasks.Task nps(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                (var r_JsonBodyOrServiceWasParamChecked, var r_local) = await r_JsonBodyOrServiceResolver(httpContext, false);

                if (!r_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                var u_local = httpContext.User;

                (var a_JsonBodyOrServiceWasParamChecked, var a_local) = await a_JsonBodyOrServiceResolver(httpContext, false);

                if (!a_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                (var s_JsonBodyOrServiceWasParamChecked, var s_local) = await s_JsonBodyOrServiceResolver(httpContext, false);

                if (!s_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                var cancellationToken = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                // The order here must stay in step with the indices read in npq.
                var result = await filteredInvocation(EndpointFilterInvocationContext.Create<global::Lanverex.Contracts.SaveCouponRequest, global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.CouponService, global::System.Threading.CancellationToken>(httpContext, r_local!, u_local, a_local!, s_local!, cancellationToken));
                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        /// <summary>
        /// Delegates for saving a coupon by id. These work like tc, except the handler also takes a
        /// Guid from the route or query string as its first argument.
        /// </summary>
        private sealed class td
        {
            public global::System.Func<global::System.Guid, global::Lanverex.Contracts.SaveCouponRequest, global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.CouponService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<global::Lanverex.Contracts.CouponDto>> handler;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, global::Microsoft.Extensions.Primitives.StringValues> id_RouteOrQueryResolver;
            public global::Microsoft.AspNetCore.Http.Generated.ax logOrThrowExceptionHelper;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Contracts.SaveCouponRequest?)>> r_JsonBodyOrServiceResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Server.Auth.ActorResolver?)>> a_JsonBodyOrServiceResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Application.Retail.CouponService?)>> s_JsonBodyOrServiceResolver;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanverex.Contracts.CouponDto> responseJsonTypeInfo;
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object?> objectJsonTypeInfo;

            internal async global::System.Threading.Tasks.ValueTask<object?> npt(global::Microsoft.AspNetCore.Http.EndpointFilterInvocationContext ic)
            {
                // Check if already determined to be a parameter check failure
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }

                // Index 0 is the Guid id, so every other index is one higher than in tc.
                var result = await handler(ic.GetArgument<global::System.Guid>(0), ic.GetArgument<global::Lanverex.Contracts.SaveCouponRequest>(1), ic.GetArgument<global::System.Security.Claims.ClaimsPrincipal>(2), ic.GetArgument<global::Lanverex.Server.Auth.ActorResolver>(3), ic.GetArgument<global::Lanverex.Application.Retail.CouponService>(4), ic.GetArgument<global::System.Threading.CancellationToken>(5));
                return result;
            }

            /// <summary>
            /// Unfiltered path for saving by id. The id is checked first, then the body, user and
            /// services.
            /// </summary>
            internal async global::System.Threading.Tasks.Task npu(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var id_RouteOrQueryRawValues = id_RouteOrQueryResolver(httpContext);
                if (id_RouteOrQueryRawValues.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "id", "route or query string");
                }

                var id_RouteOrQueryRawValue = (string?)id_RouteOrQueryRawValues;

                // id
                if (!TryParseExplicit<global::System.Guid>(
                    id_RouteOrQueryRawValue,
                    global::System.Globalization.CultureInfo.InvariantCulture,
                    out var id_local) && !string.IsNullOrEmpty(id_RouteOrQueryRawValue))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "id", id_RouteOrQueryRawValue);
                    wasParamCheckFailure = true;
                }

                (var r_JsonBodyOrServiceWasParamChecked, var r_local) = await r_JsonBodyOrServiceResolver(httpContext, false);

                if (!r_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                var u_local = httpContext.User;

                (var a_JsonBodyOrServiceWasParamChecked, var a_local) = await a_JsonBodyOrServiceResolver(httpContext, false);

                if (!a_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                (var s_JsonBodyOrServiceWasParamChecked, var s_local) = await s_JsonBodyOrServiceResolver(httpContext, false);

                if (!s_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                var cancellationToken = httpContext.RequestAborted;

                // By this point the body and services have already been resolved. A resolver
                // failure therefore ends the request before a bad id can produce 400.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                var result = await handler(id_local, r_local!, u_local, a_local!, s_local!, cancellationToken);
                await global::Microsoft.AspNetCore.Http.HttpResponseJsonExtensions.WriteAsJsonAsync(httpContext.Response, result, responseJsonTypeInfo);
            }

            /// <summary>
            /// Filtered path for saving by id. A bad id is recorded as 400 and passed through the
            /// filters instead of returning here.
            /// </summary>
            internal async global::System.Threading.Tasks.Task npv(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var id_RouteOrQueryRawValues = id_RouteOrQueryResolver(httpContext);
                if (id_RouteOrQueryRawValues.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "id", "route or query string");
                }

                var id_RouteOrQueryRawValue = (string?)id_RouteOrQueryRawValues;

                // id
                if (!TryParseExplicit<global::System.Guid>(
                    id_RouteOrQueryRawValue,
                    global::System.Globalization.CultureInfo.InvariantCulture,
                    out var id_local) && !string.IsNullOrEmpty(id_RouteOrQueryRawValue))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "id", id_RouteOrQueryRawValue);
                    wasParamCheckFailure = true;
                }

                (var r_JsonBodyOrServiceWasParamChecked, var r_local) = await r_JsonBodyOrServiceResolver(httpContext, false);

                if (!r_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                var u_local = httpContext.User;

                (var a_JsonBodyOrServiceWasParamChecked, var a_local) = await a_JsonBodyOrServiceResolver(httpContext, false);

                if (!a_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                (var s_JsonBodyOrServiceWasParamChecked, var s_local) = await s_JsonBodyOrServiceResolver(httpContext, false);

                if (!s_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                var cancellationToken = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                // The id comes first, matching index 0 in npt, and the body comes second.
                var result = await filteredInvocation(EndpointFilterInvocationContext.Create<global::System.Guid, global::Lanverex.Contracts.SaveCouponRequest, global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.CouponService, global::System.Threading.CancellationToken>(httpContext, id_local, r_local!, u_local, a_local!, s_local!, cancellationToken));
                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        /// <summary>
        /// Delegates for listing sellers. The handler takes the user, ActorResolver and
        /// SellerService and returns the seller list. The three methods mirror those of tb.
        /// </summary>
        private sealed class te
        {
            public global::System.Func<global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.SellerService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Lanverex.Contracts.SellerDto>>> handler;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Server.Auth.ActorResolver?)>> a_JsonBodyOrServiceResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Application.Retail.SellerService?)>> s_JsonBodyOrServiceResolver;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanverex.Contracts.SellerDto>> responseJsonTypeInfo;
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object?> objectJsonTypeInfo;

            internal async global::System.Threading.Tasks.ValueTask<object?> npw(global::Microsoft.AspNetCore.Http.EndpointFilterInvocationContext ic)
            {
                // Check if already determined to be a parameter check failure
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }

                // Indices 0 to 3 follow the order passed to Create in npy.
                var result = await handler(ic.GetArgument<global::System.Security.Claims.ClaimsPrincipal>(0), ic.GetArgument<global::Lanverex.Server.Auth.ActorResolver>(1), ic.GetArgument<global::Lanverex.Application.Retail.SellerService>(2), ic.GetArgument<global::System.Threading.CancellationToken>(3));
                return result;
            }

            internal async global::System.Threading.Tasks.Task npx(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var u_local = httpContext.User;

                (var a_JsonBodyOrServiceWasParamChecked, var a_local) = await a_JsonBodyOrServiceResolver(httpContext, false);

                if (!a_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                (var s_JsonBodyOrServiceWasParamChecked, var s_local) = await s_JsonBodyOrServiceResolver(httpContext, false);

                if (!s_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                var cancellationToken = httpContext.RequestAborted;

                // Without filters, a failure would return 400 here before the handler is called.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                var result = await handler(u_local, a_local!, s_local!, cancellationToken);
                await WriteJsonResponseAsync(httpContext.Response, result, responseJsonTypeInfo);
            }

            internal async global::System.Threading.Tasks.Task npy(global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var u_local = httpContext.User;

                (var a_JsonBodyOrServiceWasParamChecked, var a_local) = await a_JsonBodyOrServiceResolver(httpContext, false);

                if (!a_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                (var s_JsonBodyOrServiceWasParamChecked, var s_local) = await s_JsonBodyOrServiceResolver(httpContext, false);

                if (!s_JsonBodyOrServiceWasParamChecked)
                {
                    return;
                }

                var cancellationToken = httpContext.RequestAborted;

                // The filters still run after 400 is set. npw then skips the handler.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                var result = await filteredInvocation(EndpointFilterInvocationContext.Create<global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.SellerService, global::System.Threading.CancellationToken>(httpContext, u_local, a_local!, s_local!, cancellationToken));
                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        private sealed partial class tf
        {
            /// <summary>
            /// Delegates for saving a seller. These have the same shape as tc, using
            /// SaveSellerRequest, SellerService and SellerDto.
            /// </summary>
            public global::System.Func<global::Lanverex.Contracts.SaveSellerRequest, global::System.Security.Claims.ClaimsPrincipal, global::Lanverex.Server.Auth.ActorResolver, global::Lanverex.Application.Retail.SellerService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<global::Lanverex.Contracts.SellerDto>> handler;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Contracts.SaveSellerRequest?)>> r_JsonBodyOrServiceResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Server.Auth.ActorResolver?)>> a_JsonBodyOrServiceResolver;
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, bool, global::System.Threading.Tasks.ValueTask<(bool, global::Lanverex.Application.Retail.SellerService?)>> s_JsonBodyOrServiceResolver;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanverex.Contracts.SellerDto> responseJsonTypeInfo;
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object?> objectJsonTypeInfo;

            internal async global::System.Threading.Tasks.ValueTask<object?> npz(global::Microsoft.AspNetCore.Http.EndpointFilterInvocationContext ic)
            {
                // Check if already determined to be a parameter check failure
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }

                // Indices follow the order SaveSellerRequest, user, ActorResolver, SellerService,
                // token. Any code that builds the invocation context for this handler must use the
                // same order.
                var result = await handler(ic.GetArgument<global::Lanverex.Contracts.SaveSellerRequest>(0), ic.GetArgument<global::System.Security.Claims.ClaimsPrincipal>(1), ic.GetArgument<global::Lanverex.Server.Auth.ActorResolver>(2), ic.GetArgument<global::Lanverex.Application.Retail.SellerService>(3), ic.GetArgument<global::System.Threading.CancellationToken>(4));
                return result;
            }
        }
    }
}
