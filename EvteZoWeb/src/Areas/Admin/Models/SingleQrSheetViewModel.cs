namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>
/// A page showing a single large QR code with optional heading, subtitle, hint,
/// label and caption.
/// </summary>
public class SingleQrSheetViewModel
{
    public string? Heading { get; set; }

    /// <summary>Optional line under the heading.</summary>
    public string? Subtitle { get; set; }

    /// <summary>Optional note shown with the code.</summary>
    public string? Hint { get; set; }

    public string? Label { get; set; }
    public string? Caption { get; set; }
    /// <summary>
    /// Every property here may be null, the code included.
    /// </summary>
    public QrCodeItem? Code { get; set; }
}
