using Microsoft.AspNetCore.SignalR.Client;
using Lanverex.Contracts;

namespace Lanverex.Client;

/// <summary>
/// Cliente SignalR del hub del restaurante. Usa el mismo <see cref="IServerEndpoint"/>
/// y el mismo <see cref="IAccessTokenProvider"/> que el cliente REST: lo único
/// diferente es el encabezado <c>X-Lanverex-Live</c> con el identificador de
/// conexión del emisor, que sirve para que el equipo que originó la señal no se
/// la reciba a sí mismo.
/// </summary>
public sealed class RestaurantLiveClient : IRestaurantLive, IAsyncDisposable
{
    private readonly IServerEndpoint _endpoint;
    private readonly IAccessTokenProvider _tokens;
    private readonly IEnumerable<IApiRequestDecorator> _decorators;
    private readonly RestaurantLiveConnection _current;
    private HubConnection? _connection;

    public RestaurantLiveClient(
        IServerEndpoint endpoint,
        IAccessTokenProvider tokens,
        IEnumerable<IApiRequestDecorator> decorators,
        RestaurantLiveConnection current)
    {
        _endpoint = endpoint;
        _tokens = tokens;
        _decorators = decorators;
        _current = current;
    }

    public event Func<RestaurantChange, Task>? Changed;

    public bool Connected => _connection?.State == HubConnectionState.Connected;

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Only the first call builds the connection. A later call returns early, unless the
        // previous start failed.
        if (_connection is not null || _endpoint.BaseAddress is null)
        {
            // El segundo caso es el modo sin servidor: la página se abre sin
            // URL base y no tiene un hub al cual conectarse.
            return;
        }

        _connection = new HubConnectionBuilder()
            .WithUrl(new Uri(_endpoint.BaseAddress, "hubs/restaurante"), o =>
            {
                // The token is read on every connect and reconnect, so a refreshed token is used
                // after a drop.
                o.AccessTokenProvider = () => Task.FromResult(_tokens.AccessToken);
                // Decorator headers are copied once, when the connection is built. Later changes
                // in a decorator never reach the hub.
                foreach (var (name, value) in _decorators.SelectMany(d => d.Headers))
                {
                    o.Headers[name] = value;
                }
            })
            .WithAutomaticReconnect([TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)])
            .Build();

        _connection.On<RestaurantChange>(
            "changed", async change =>
            {
                // With no subscribers the change is dropped.
                if (Changed is { } subscribers)
                {
                    await subscribers(change);
                }
            });

        _connection.Reconnected += async id =>
        {
            // The new id is stored before notifying. Reloads started by the subscribers then send
            // their REST calls with the new id.
            _current.Id = id;

            // Una caída deja avisos sin ver: se avisa para que cada página
            // recargue lo suyo.
            if (Changed is { } subscribers)
            {
                await subscribers(RestaurantChange.Floor);
                await subscribers(RestaurantChange.Kitchen);
                await subscribers(RestaurantChange.Delivery);
            }
        };
        _connection.Reconnecting += _ =>
        {
            // While reconnecting there is no valid id, so REST calls go without the header and the
            // server notifies everyone.
            _current.Id = null;
            return Task.CompletedTask;
        };
        _connection.Closed += _ =>
        {
            _current.Id = null;
            return Task.CompletedTask;
        };

        // Cancellation propagates. Any other start failure is swallowed and Connected stays false.
        try
        {
            await _connection.StartAsync(ct);
            // The id is set only after a successful start.
            _current.Id = _connection.ConnectionId;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Abrir el hub no debe botar la pantalla.
            var failed = _connection;
            _connection = null;
            await failed.DisposeAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cleared first, so REST calls after disposal go without the header.
        _current.Id = null;
        if (_connection is not null)
        {
            await _connection.DisposeAsync();
        }
    }
}
