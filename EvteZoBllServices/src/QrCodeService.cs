/*
 * Builds URLs for QR codes and renders any text as a PNG data URI. Each Build method asks
 * QrTokenHelper for a token made with the configured secret and appends it as the t query
 * parameter. Order tokens cover an event and table pair, while station and delivery tokens cover a
 * scope name and one id. Trailing slashes on baseUrl are trimmed so the path joins with a single
 * separator.
 */
using EvteZo.Common.Security;
using Microsoft.Extensions.Options;
using QRCoder;

namespace EvteZo.Bll.Services;

public class QrCodeService
{
    private readonly string _secret;

    public QrCodeService(IOptions<QrOptions> qrOptions)
    {
        _secret = qrOptions.Value.Secret;
    }

    public string BuildOrderUrl(string baseUrl, Guid eventId, Guid tableId)
    {
        var token = QrTokenHelper.Create(eventId, tableId, _secret);
        return $"{baseUrl.TrimEnd('/')}/o/{eventId}/{tableId}?t={token}";
    }

    public string BuildStationUrl(string baseUrl, Guid stationId)
    {
        var token = QrTokenHelper.CreateScoped("station", stationId, _secret);
        return $"{baseUrl.TrimEnd('/')}/b/{stationId}?t={token}";
    }

    public string BuildDeliveryUrl(string baseUrl, Guid eventId)
    {
        var token = QrTokenHelper.CreateScoped("delivery", eventId, _secret);
        return $"{baseUrl.TrimEnd('/')}/d/{eventId}?t={token}";
    }

    public string RenderPngDataUri(string content, int pixelsPerModule = 8)
    {
        using var generator = new QRCodeGenerator();
        // Error-correction level Q lets a scanner recover roughly a quarter of damaged codewords,
        // at the cost of a denser code.
        using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q);
        var qr = new PngByteQRCode(data);
        // Each QR module is drawn as a square this many pixels wide, so the default of 8 yields an
        // image eight times the module count.
        var png = qr.GetGraphic(pixelsPerModule);
        return $"data:image/png;base64,{Convert.ToBase64String(png)}";
    }
}
