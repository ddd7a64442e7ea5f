using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace Lanverex.UI.Shared;

// Todo el trabajo pesado de imágenes y archivos se hace en el NAVEGADOR:
// la foto se achica antes de viajar (el servidor y la BD no guardan megabytes
// por fotito), y los archivos se bajan directo a la compu del usuario.
public sealed class BrowserFiles : IAsyncDisposable
{
    public const int ImageMaxSize = 800; // el lado mayor, en píxeles
    private IJSRuntime _js;
    private IJSObjectReference? _module;

    public BrowserFiles(IJSRuntime js)
    {
        _js = js;
    }

    /// <summary>
    /// The module is imported on the first call and cached. Every later call and DisposeAsync reuse
    /// that same reference.
    /// </summary>
    private async Task<IJSObjectReference> ModuleAsync() => _module
        ?? (_module = await _js.InvokeAsync<IJSObjectReference>("import", "./_content/Lanverex.UI/lanverex.js"));

    // El navegador achica la imagen (lado mayor hasta maxSize, con la calidad
    // pedida) y devuelve la versión comprimida, lista para guardar.
    public async Task<MemoryStream> CompressImageAsync(IBrowserFile file, int maxSize = ImageMaxSize, double quality = 0.82)
    {
        // Uploads over 20 MB make OpenReadStream throw before anything reaches the browser script.
        await using Stream original = file.OpenReadStream(20 * 1024 * 1024);
        using DotNetStreamReference reference = new(original);
        IJSStreamReference comprimida = await (await ModuleAsync())
            .InvokeAsync<IJSStreamReference>("compressImage", reference, maxSize, quality);
        // The compressed result is read with a 5 MB ceiling, so a larger output throws here
        // instead of being buffered.
        await using Stream compressed = await comprimida.OpenReadStreamAsync(5 * 1024 * 1024);
        MemoryStream buffer = new();
        await compressed.CopyToAsync(buffer);
        // Rewound so the caller reads the image from its first byte.
        buffer.Position = 0;
        return buffer;
    }

    // Imprime la página actual; el navegador puede avisar por "notify".
    public async Task PrintPageAsync<T>(DotNetObjectReference<T>? notify = null)
        where T : class
    {
        try { await (await ModuleAsync()).InvokeVoidAsync("printPage", notify); }
        catch (JSDisconnectedException) { } // el circuito se cortó; nada que hacer
    }

    // El archivo lo baja el NAVEGADOR directo a la compu del usuario.
    public async Task DownloadAsync(byte[] content, string fileName, string contentType)
    {
        using MemoryStream stream = new(content);
        using DotNetStreamReference reference = new(stream);
        await (await ModuleAsync()).InvokeVoidAsync("downloadFile", reference, fileName, contentType);
    }

    // Libera el módulo; si el circuito ya se cortó, no hay nada que liberar.
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Null when no call ever loaded the module, so there is nothing to release.
            if (_module is not null) await _module.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
    }
}
