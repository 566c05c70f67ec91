namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>
/// The printable QR sheet of an event: one cell per code, each carrying a label,
/// its URL and the pre-rendered image data URI.
/// </summary>
public class QrSheetViewModel
{
    public Guid EventId { get; set; }
    public string EventName { get; set; } = null!;

    /// <summary>
    /// This list starts null, unlike the other list models, so it should be assigned an empty list
    /// rather than left unset when there are no codes.
    /// </summary>
    public IList<QrCodeItem> Codes { get; set; } = null!;
}

/// <summary>One printable code cell: a caption, the underlying URL and its image data URI.</summary>
public record QrCodeItem(string TableLabel, string Url, string ImageDataUri);
