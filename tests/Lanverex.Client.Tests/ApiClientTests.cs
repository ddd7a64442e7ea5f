/*
 * Tests LanverexApiClient against a fake HTTP handler, so no network is used. FakeServer is at
 * once the message handler, the client factory, the server endpoint and the token provider, and it
 * feeds all four to the client. It answers every request with a fixed status, body and content
 * type and keeps the last request. The tests then check the URL, bearer token and version header
 * of a request, and how error answers become ApiException.
 */
using System.Net;
using System.Text;
using Lanverex.Contracts;

namespace Lanverex.Client.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task Request_goes_to_the_api_path_with_the_session_bearer_token()
    {
        var server = new FakeServer(HttpStatusCode.OK, "[]", "application/json");

        // The body "[]" comes back as an empty user list.
        var users = await server.Client().GetUsersAsync();

        Assert.Empty(users);
        var request = server.Request!;
        // The request path is built from the endpoint's base address plus api/v1/users.
        Assert.Equal((HttpMethod.Get, "http://caja:5080/api/v1/users"), (request.Method, request.RequestUri!.ToString()));
        Assert.Equal(("Bearer", "token-1"), (request.Headers.Authorization!.Scheme, request.Headers.Authorization.Parameter));
        Assert.Equal("1", Assert.Single(request.Headers.GetValues(LanverexApiClient.ApiVersionHeader)));
    }

    [Theory]
    [InlineData(HttpStatusCode.Conflict, "{\"code\":\"stock.short\",\"message\":\"No hay existencias.\"}", "application/json", "stock.short", "No hay existencias.")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "<html>down</html>", "text/html", "http.503", "El servidor no está disponible en este momento.")]
    public async Task Server_error_becomes_an_ApiException_with_its_status_code_and_message(
        HttpStatusCode status, string body, string type, string code, string message)
    {
        var server = new FakeServer(status, body, type);

        var error = await Assert.ThrowsAsync<ApiException>(() => server.Client().GetUsersAsync());

        Assert.Equal(((int)status, code, message), (error.StatusCode, error.Code, error.Message));
    }

    /// <summary>The HTTP side of the test: records the request and answers with a fixed response.</summary>
    private sealed class FakeServer(HttpStatusCode status, string body, string type)
        : HttpMessageHandler, IHttpClientFactory, IServerEndpoint, IAccessTokenProvider
    {
        public HttpRequestMessage? Request { get; private set; }

        public LanverexApiClient Client() => new(this, this, this, []);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the latest request is kept; each new call replaces it.
            Request = request;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, type) });
        }

        /// <summary>
        /// Passing disposeHandler false means disposing the HttpClient leaves this FakeServer
        /// usable for later calls.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);
        public Uri BaseAddress => new("http://caja:5080/");
        public bool IsConfigurable => true;
        public void Set(Uri baseAddress) { }
        public string? AccessToken => "token-1";
        public void OnUnauthorized() { }
    }
}
