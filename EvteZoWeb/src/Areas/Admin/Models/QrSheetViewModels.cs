/*
 * View models for printable QR sheets: one event's sheet of codes, each with a table label, target
 * URL and image data URI, and a single-code sheet carrying its own heading and text fields.
 */
namespace EvteZo.Web.Areas.Admin.Models;

public record QrCodeItem(string TableLabel, string Url, string ImageDataUri);

public class QrSheetViewModel
{
    public Guid EventId { get; set; }
    public string EventName { get; set; } = null!;
    public IList<QrCodeItem> Codes { get; set; } = null!;
}

public class SingleQrSheetViewModel
{
    public string Heading { get; set; } = null!;
    public string Subtitle { get; set; } = null!;
    public string Hint { get; set; } = null!;
    public string? Label { get; set; }
    public string Caption { get; set; } = null!;
    public QrCodeItem Code { get; set; } = null!;
}
