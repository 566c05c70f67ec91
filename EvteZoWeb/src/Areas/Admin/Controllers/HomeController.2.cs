/*
 * Admin dashboard whose Index awaits, one after another, counts of events, categories, articles,
 * payment methods and the tenant's users, and puts them in ViewBag with an SMTP-configured flag.
 */
using EvteZo.Bll.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class HomeController(
    EventService events,
    CatalogService catalog,
    PaymentMethodService paymentMethods,
    UserService users,
    TenantSnapshotProvider snapshot,
    SystemSmtpService systemSmtp) : AdminBaseController
{
    public async Task<IActionResult> Index()
    {
        ViewBag.EventCount = await events.CountEventsAsync();
        ViewBag.CategoryCount = await catalog.CountCategoriesAsync();
        ViewBag.ArticleCount = await catalog.CountArticlesAsync();
        ViewBag.PaymentMethodCount = await paymentMethods.CountAsync();
        ViewBag.UserCount = await users.CountUsersAsync(TenantId);
        // A tenant using the system SMTP depends on the system service's configuration; otherwise
        // the snapshot's own-SMTP flag decides.
        ViewBag.SmtpConfigured = snapshot.Current.UseSystemSmtp
            ? await systemSmtp.IsConfiguredAsync()
            : snapshot.Current.OwnSmtpConfigured;
        return View();
    }
}
