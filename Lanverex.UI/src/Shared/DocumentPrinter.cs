using Microsoft.JSInterop;
using Lanverex.Contracts;
using Lanverex.Reporting;

namespace Lanverex.UI.Shared;

// Un documento a la impresora del equipo o al diálogo de impresión del
// navegador, con una hoja armada a propósito (HTML y un PDF de respaldo).
public sealed class DocumentPrinter
{
    private readonly IPosDevices _devices;
    private readonly IJSRuntime _js;
    private readonly TrainingNotice _training;

    public DocumentPrinter(IPosDevices devices, IJSRuntime js, TrainingNotice training)
    {
        _devices = devices;
        _js = js;
        _training = training;
    }

    // automatic = lo pidió el sistema, no el cajero: con la conexión Auto va
    // directo al equipo, sin diálogo. Con la conexión del navegador, o en Auto
    // cuando alguien lo pide, se manda al equipo y además se abre el diálogo.
    public async Task<DeviceResult> PrintAsync(PrintDocumentDto document, bool automatic = false)
    {
        // Marking happens before a path is chosen, so the device, the dialog HTML and the backup
        // PDF all get the training copy.
        if (_training.Active)
        {
            document = TrainingPrint.Mark(document);
        }
        PrinterConnection via = _devices.Settings.Connection;
        // System (the browser's print dialog) always opens the dialog, and Auto opens it only for cashier requests. Any other
        // connection prints straight to the device.
        bool showDialog = via == PrinterConnection.System
                          || (via == PrinterConnection.Auto && !automatic);
        if (!showDialog)
        {
            return await _devices.PrintAsync(document);
        }
        // The device print still runs on the dialog path. Only its Preview carries into the
        // result, and the success flag below depends on the dialog alone.
        DeviceResult direct = await _devices.PrintAsync(document);
        string? preview = direct.Preview;
        try
        {
            // La misma página, con su PDF de respaldo.
            string pdf = Convert.ToBase64String(TicketPdf.Render(document, _devices.Settings.PaperWidthMm));
            await _js.InvokeVoidAsync("lanverexPrint", document.Title, Html(document, _devices.Settings.PaperWidthMm),
                _devices.Settings.PaperWidthMm, pdf);
            return new(true, "Documento enviado al diálogo de impresión del equipo.", preview);
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
        {
            return new(false, "No se pudo abrir el diálogo de impresión de este equipo.", preview);
        }
    }

    // La hoja en HTML para el diálogo de impresión, al ancho del papel
    // (58 u 80 mm).
    public static string Html(PrintDocumentDto document, int paperWidthMm)
    {
        // Any width up to 58 prints as 58 mm and everything else as 80. For example, 57 gives 58
        // and 76 gives 80.
        int width = paperWidthMm <= 58 ? 58 : 80;
        System.Text.StringBuilder body = new();
        // The content is 8 mm narrower than the paper: 50 mm on 58 mm paper and 72 mm on 80 mm.
        body.Append("<div class=\"doc\" style=\"width:").Append(width - 8).Append("mm\">");
        foreach (PrintLine line in document.Lines)
        {
            // The alignment name becomes a lowercase CSS class. Bold with Center gives " b
            // center".
            string style = (line.Bold ? " b" : "") + (line.DoubleSize ? " big" : "") + " " + line.Align.ToString().ToLowerInvariant();
            switch (line.Kind)
            {
                case PrintLineKind.Text:
                    body.Append("<div class=\"t").Append(style).Append("\">").Append(Encode(line.Text)).Append("</div>");
                    break;
                case PrintLineKind.Columns:
                    body.Append("<div class=\"cols").Append(style).Append("\"><span>").Append(Encode(line.Text)).Append("</span><span>").Append(Encode(line.Right)).Append("</span></div>");
                    break;
                case PrintLineKind.Separator:
                    body.Append("<hr />");
                    break;
                // Cut has no browser equivalent, so it renders as a blank gap, the same as Gap.
                case PrintLineKind.Feed:
                case PrintLineKind.Cut:
                    body.Append("<div class=\"gap\"></div>");
                    break;
                case PrintLineKind.Barcode:
                    // Only the barcode's text is shown, in a code style. An empty barcode adds
                    // nothing.
                    if (!string.IsNullOrEmpty(line.Text))
                    {
                        body.Append("<div class=\"t center code\">").Append(Encode(line.Text)).Append("</div>");
                    }
                    break;
                case PrintLineKind.QrCode:
                    if (!string.IsNullOrEmpty(line.Text))
                    {
                        // The QR is 32 mm wide on 58 mm paper and 40 mm on 80 mm.
                        body.Append("<div class=\"center\"><img class=\"qr\" alt=\"\" style=\"width:")
                            .Append(width <= 58 ? 32 : 40)
                            .Append("mm;height:auto\" src=\"").Append(Qr(line.Text)).Append("\" /></div>");
                    }
                    break;
                case PrintLineKind.Image:
                    RasterImage? picture = line.Image;
                    if (picture is not null && picture.Width > 0 && picture.Height > 0)
                    {
                        // At 8 dots per millimetre, a 384-dot image is 48 mm wide. Invariant
                        // culture keeps a decimal point, because a comma would not be valid CSS.
                        double millimeters = picture.Width / 8d; // 8 puntos por milímetro (203 PPP = 8 por mm)
                        body.Append("<div class=\"center\"><img class=\"design\" alt=\"\" style=\"width:")
                            .Append(millimeters.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
                            .Append("mm;max-width:100%;height:auto;image-rendering:pixelated\" src=\"")
                            .Append(picture.ToPngDataUrl()).Append("\" /></div>");
                    }
                    break;
                case PrintLineKind.Logo:
                    string? logo = line.Text;
                    if (logo is not null
                        && (logo.StartsWith("data:image/", StringComparison.Ordinal) || logo.StartsWith("https://", StringComparison.Ordinal)))
                    {
                        body.Append("<div class=\"center\"><img class=\"logo\" alt=\"\" src=\"").Append(Encode(logo)).Append("\" /></div>");
                    }
                    break;
            }
        }
        return body.Append("</div>").ToString();
    }

    private static string Encode(string? text) => System.Net.WebUtility.HtmlEncode(text ?? "");
    private static string Qr(string payload)
    {
        using QRCoder.QRCodeData code = QRCoder.QRCodeGenerator.GenerateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.M);
        // Each QR module is six pixels, black on white, with error correction level M.
        return "data:image/png;base64," + Convert.ToBase64String(new QRCoder.PngByteQRCode(code)
            .GetGraphic(6, new byte[] { 0, 0, 0 }, new byte[] { 255, 255, 255 }));
    }
}
