#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc.Razor;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Views/DeliveryAccess/TableOrders.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Views_DeliveryAccess_TableOrders : RazorPage<EvteZo.Web.Models.Delivery.CrewTableOrdersViewModel>
    {
        public override async Task ExecuteAsync()
        {
            ViewData["Title"] = "Offene Bestellungen – " + Model.EventName;
            ViewData["HideFooter"] = true;
            ViewData["HideLogin"] = true;

            string q = "?t=" + Uri.EscapeDataString(Model.Token);

            WriteLiteral("\n<div class=\"d-flex align-items-center justify-content-between mb-2\">\n    <div>\n        <h1 class=\"h4 mb-0\">Offene Bestellungen</h1>\n        <div class=\"text-muted small\">");
            Write(Model.EventName);
            WriteLiteral("</div>\n    </div>\n    <a class=\"btn btn-sm btn-outline-secondary\"");
            BeginWriteAttribute("href", " href=\"", 589, "\"", 635, 1);
            WriteAttributeValue("", 596, Url.Content($"~/d/{Model.EventId}{q}"), 596, 39, false);
            EndWriteAttribute();
            WriteLiteral("><i class=\"bi bi-x-lg\"></i> Schliessen</a>\n</div>\n\n");
            await Html.RenderPartialAsync("_StatusMessages").ConfigureAwait(false);
            WriteLiteral("\n\n");

            WriteLiteral("<form method=\"get\"");
            BeginWriteAttribute("action", " action=\"", 742, "\"", 792, 1);
            WriteAttributeValue("", 750, Url.Content($"~/d/{Model.EventId}/table"), 750, 42, false);
            EndWriteAttribute();
            WriteLiteral(" class=\"mb-3\">");
            WriteLiteral("\n    <input type=\"hidden\" name=\"t\"");
            BeginWriteAttribute("value", " value=\"", 841, "\"", 861, 1);
            WriteAttributeValue("", 849, Model.Token, 849, 12, false);
            EndWriteAttribute();
            WriteLiteral(" />\n    <label class=\"form-label\">Tischnummer</label>\n    <div class=\"input-group\">\n        <input name=\"table\" class=\"form-control\" inputmode=\"text\" autocomplete=\"off\"");
            BeginWriteAttribute("value", "\n               value=\"", 1030, "\"", 1070, 1);
            WriteAttributeValue("", 1053, Model.TableInput, 1053, 17, false);
            EndWriteAttribute();
            WriteLiteral(" placeholder=\"z.B. 5 oder Tisch 5\" autofocus />\n        <button type=\"submit\" class=\"btn btn-primary\"><i class=\"bi bi-search\"></i> Anzeigen</button>\n    </div>\n");
            WriteLiteral("</form>");
            WriteLiteral("\n\n");

            if (Model.Searched && Model.Table == null)
            {
                WriteLiteral("    <div class=\"alert alert-warning\">Kein Tisch zu „");
                Write(Model.TableInput);
                WriteLiteral("\" gefunden. Bitte die Tischnummer genau wie erfasst eingeben.</div>\n");
            }
            else if (Model.Table != null)
            {
                WriteLiteral("    <h2 class=\"h5\"><span class=\"badge bg-dark\">");
                Write(Model.Table.Label);
                WriteLiteral("</span></h2>\n");
                if (Model.Orders.Count == 0)
                {
                    WriteLiteral("        <p class=\"text-muted\">Keine offenen Bestellungen für diesen Tisch.</p>\n");
                }
                else
                {
                    foreach (var o in Model.Orders)
                    {
                        bool canCancel = EvteZo.Bll.Services.OrderService.CanCancel(o);

                        WriteLiteral("            <div class=\"card mb-2\"><div class=\"card-body\">\n                <div class=\"d-flex align-items-baseline justify-content-between\">\n                    <div>\n                        <span class=\"fs-4 fw-bold\">#");
                        Write(o.OrderNumber);
                        WriteLiteral("</span>\n                        <span class=\"badge bg-secondary ms-1\">");
                        Write(EvteZo.Common.OrderStatusText.Visitor(o.Status, Model.DeliveryTracked));
                        WriteLiteral("</span>\n                    </div>\n                    <div class=\"fs-5 fw-bold\">");
                        Write(Currency.Code);
                        WriteLiteral(" ");
                        Write(Currency.Format(o.TotalAmount));
                        WriteLiteral("</div>\n                </div>\n                <ul class=\"list-unstyled mb-2 mt-1\">\n");
                        foreach (var it in o.Items)
                        {
                            WriteLiteral("                        <li><strong>");
                            Write(it.Quantity);
                            WriteLiteral("×</strong> ");
                            Write(EvteZo.Web.Infrastructure.ArticleLabelHtml.Name(it.ArticleName, it.AdultsOnly));
                            WriteLiteral(" <span class=\"text-muted\">· <span class=\"amount\">");
                            Write(Currency.Code);
                            WriteLiteral(" ");
                            Write(Currency.Format(it.Quantity * it.UnitPrice));
                            WriteLiteral("</span></span></li>\n");
                        }
                        WriteLiteral("                </ul>\n");
                        if (canCancel)
                        {
                            WriteLiteral("                    ");
                            WriteLiteral("<form method=\"post\"");
                            BeginWriteAttribute("action", " action=\"", 2813, "\"", 2867, 1);
                            WriteAttributeValue("", 2821, Url.Content($"~/d/{Model.EventId}/cancel{q}"), 2821, 46, false);
                            EndWriteAttribute();
                            WriteLiteral(" data-confirm=\"Bestellung #");
                            Write(o.OrderNumber);
                            WriteLiteral(" stornieren?\" data-confirm-ok=\"Stornieren\" data-confirm-class=\"btn-danger\">");
                            WriteLiteral("\n                        ");
                            Write(Html.AntiForgeryToken());
                            WriteLiteral("\n                        <input type=\"hidden\" name=\"orderId\"");
                            BeginWriteAttribute("value", " value=\"", 3119, "\"", 3132, 1);
                            WriteAttributeValue("", 3127, o.Id, 3127, 5, false);
                            EndWriteAttribute();
                            WriteLiteral(" />\n                        <input type=\"hidden\" name=\"table\"");
                            BeginWriteAttribute("value", " value=\"", 3194, "\"", 3219, 1);
                            WriteAttributeValue("", 3202, Model.TableInput, 3202, 17, false);
                            EndWriteAttribute();
                            WriteLiteral(" />\n                        <button type=\"submit\" class=\"btn btn-outline-danger btn-sm\"><i class=\"bi bi-x-circle\"></i> Stornieren</button>\n                    ");
                            WriteLiteral("</form>");
                            WriteLiteral("\n");
                        }
                        else
                        {
                            WriteLiteral("                    <div class=\"text-muted small\"><i class=\"bi bi-lock\"></i> Wird bereits zubereitet – Stornierung nicht möglich.</div>\n");
                        }
                        WriteLiteral("            </div></div>\n");
                    }
                }
            }
        }

        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public EvteZo.Bll.Services.CurrencyProvider Currency { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<EvteZo.Web.Models.Delivery.CrewTableOrdersViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
