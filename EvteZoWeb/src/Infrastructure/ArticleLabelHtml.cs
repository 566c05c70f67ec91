using EvteZo.Common;
using Microsoft.AspNetCore.Html;

namespace EvteZo.Web.Infrastructure;

/// <summary>
/// HTML rendering of article labels carrying the <c>*JS*</c> adults-only marker (<see cref="ArticleLabel"/>) in a
/// colour-mapped element.
/// </summary>
public static class ArticleLabelHtml
{
    /// <summary>
    /// The display name, with <c>*JS*</c> of adults-only articles rendered in its own element the print layout
    /// can colour-map. The name is HTML-encoded in every case, the marker itself is never user data.
    /// </summary>
    public static IHtmlContent Name(string name, bool adultsOnly)
    {
        var encoded = System.Text.Encodings.Web.HtmlEncoder.Default.Encode(name);
        // HtmlString skips any further encoding, so only the encoded name and the fixed marker
        // literal may be joined here.
        return new HtmlString(adultsOnly ? encoded + " <span class=\"js-mark\">*JS*</span>" : encoded);
    }
}
