/*
 * Lets a SuperAdmin write one message and send it through the system SMTP to every club info
 * e-mail address that the tenant service returns. Both GET and POST run BuildAsync, which fills in
 * the recipient count, the sender hint and the SMTP status, so any form shown again has up-to-date
 * figures. POST checks the model, then the SMTP configuration, then that recipients exist. Each
 * failed check redirects with a TempData error. Otherwise the body is HTML-encoded and passed to
 * the e-mail sender in a single call, and the outcome goes to Report with a success text and a
 * failure prefix.
 */
using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Dal.Entities;
using EvteZo.Web.Areas.Platform.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Platform.Controllers;

/// <summary>
/// Nachrichten der Plattform an alle Vereins-Info-E-Mails per System-SMTP versenden.
/// </summary>
[Area("Platform")]
[Authorize(Roles = "SuperAdmin")]
public class BroadcastController : Controller
{
    private readonly TenantService _tenantService;
    private readonly SystemSmtpService _systemSmtp;
    private readonly IEmailSender _emailSender;
    private readonly UserManager<ApplicationUser> _userManager;

    public BroadcastController(TenantService tenantService, SystemSmtpService systemSmtp,
        IEmailSender emailSender, UserManager<ApplicationUser> userManager)
    {
        _tenantService = tenantService;
        _systemSmtp = systemSmtp;
        _emailSender = emailSender;
        _userManager = userManager;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        return View(await BuildAsync(new BroadcastViewModel()));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Index(BroadcastViewModel model)
    {
        await BuildAsync(model);   // Empfängerzahl + Hinweis für die Rückansicht füllen

        if (!ModelState.IsValid) return View(model);

        if (!model.SystemSmtpConfigured)
        {
            TempData["Error"] = "Der System-SMTP ist nicht konfiguriert – bitte zuerst einrichten.";
            return RedirectToAction(nameof(Index));
        }

        // The full address list is loaded here, not taken from the count that BuildAsync stored,
        // because the addresses themselves are needed for sending.
        var recipients = await _tenantService.GetAllInfoEmailsAsync();
        if (recipients.Count == 0)
        {
            TempData["Error"] = "Es sind keine Empfänger vorhanden (keine Vereins-Info-E-Mails).";
            return RedirectToAction(nameof(Index));
        }

        // FromAddress is null when no user matches the current principal or the user has no
        // e-mail, so an empty string is passed on.
        var fromAddress = model.FromAddress ?? string.Empty;
        // The text is HTML-encoded first and then line breaks become <br>; in the other order the
        // <br> tags would be escaped. Example: "a<b\r\nc" becomes "a&lt;b<br>c".
        var body = System.Net.WebUtility.HtmlEncode(model.Body).Replace("\r\n", "\n").Replace("\n", "<br>");
        var result = await _emailSender.SendSystemBroadcastAsync(fromAddress, recipients, model.Subject.Trim(), body);
        this.Report(result, $"Nachricht an {recipients.Count} Vereins-Adresse(n) wurde versendet.", "Versand fehlgeschlagen: ");

        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// This overwrites RecipientCount, FromAddress and SystemSmtpConfigured on the posted model, so
    /// the POST decides with values computed on the server, not with values sent by the form.
    /// </summary>
    private async Task<BroadcastViewModel> BuildAsync(BroadcastViewModel model)
    {
        var recipients = await _tenantService.GetAllInfoEmailsAsync();
        model.RecipientCount = recipients.Count;
        // GetUserAsync returns null when the principal maps to no stored user, and admin?.Email
        // then leaves FromAddress null.
        var admin = await _userManager.GetUserAsync(User);
        model.FromAddress = admin?.Email;
        model.SystemSmtpConfigured = await _systemSmtp.IsConfiguredAsync();
        return model;
    }
}
