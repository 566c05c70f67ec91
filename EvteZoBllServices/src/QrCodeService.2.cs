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

    /// <summary>Erzeugt die signierte Bestell-URL für einen Tisch.</summary>
    public string BuildOrderUrl(string baseUrl, Guid eventId, Guid tableId)
    {
        // The token binds the event and table ids, so changing either id in the URL invalidates
        // it.
        string token = QrTokenHelper.Create(eventId, tableId, _secret);
        // Trailing slashes on baseUrl are removed so the path never contains a double slash.
        return $"{baseUrl.TrimEnd('/')}/o/{eventId}/{tableId}?t={token}";
    }

    /// <summary>Erzeugt die signierte Login-URL für einen Getränkestand. Die ID ist tenant-global;
    /// der Scope "station" verhindert die Wiederverwendung einer Event-Token-URL.</summary>
    public string BuildStationUrl(string baseUrl, Guid stationId)
    {
        // The scope string is part of the signature input, so a token for one scope cannot be used
        // where another scope is checked, even when the ids match.
        string token = QrTokenHelper.CreateScoped("station", stationId, _secret);
        return $"{baseUrl.TrimEnd('/')}/b/{stationId}?t={token}";
    }

    /// <summary>Erzeugt die signierte Auslieferungs-URL für einen Anlass (Scope "delivery").</summary>
    public string BuildDeliveryUrl(string baseUrl, Guid eventId)
    {
        string token = QrTokenHelper.CreateScoped("delivery", eventId, _secret);
        return $"{baseUrl.TrimEnd('/')}/d/{eventId}?t={token}";
    }

    /// <summary>Daten-URI eines QR-Codes als PNG (wird im HTML direkt eingebettet).</summary>
    public string RenderPngDataUri(string content, int pixelsPerModule = 8)
    {
        using var generator = new QRCodeGenerator();
        // ECC level Q lets the code still be read when roughly a quarter of it is damaged or
        // covered.
        using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q);
        // Quiet zones keep the blank border scanners need; the image side grows with
        // pixelsPerModule, 8 pixels per module by default.
        var png = new PngByteQRCode(data).GetGraphic(pixelsPerModule, drawQuietZones: true);
        return "data:image/png;base64," + Convert.ToBase64String(png);
    }
}
