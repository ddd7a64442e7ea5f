/*
 * Fetches pairing info for sessions holding settings.manage and renders its QR payload as a PNG
 * data URI at error correction level M, 10 pixels per module, black on white. On ApiException,
 * _info is reset to null and no image is built.
 */
using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;
using QRCoder;

namespace Lanverex.UI.Pages.Admin;

/// <summary>QR que enlaza tomapedidos (celular/tablet) a esta terminal: escanea desde la app.</summary>
public partial class PairingCard
{
    private PairingInfoDto? _info;
    private string? _qr;

    /// <summary>
    /// Returns an empty string when the URL is not absolute.
    /// </summary>
    private static string Network(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? ServerAddress.Label(ServerAddress.Classify(u)) : "";

    protected override async Task OnInitializedAsync()
    {
        if (!Session.Has("settings.manage")) return;
        try
        {
            _info = await Rest.GetPairingAsync();
            using var qr = QRCodeGenerator.GenerateQrCode(_info.QrPayload, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(qr).GetGraphic(10, new byte[] { 0, 0, 0 }, new byte[] { 255, 255, 255 });
            _qr = "data:image/png;base64," + Convert.ToBase64String(png);
        }
        catch (ApiException) { _info = null; }
    }
}
