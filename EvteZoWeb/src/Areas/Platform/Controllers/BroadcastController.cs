/*
 * Sends one message from a SuperAdmin to the info email address of every club through the system
 * mail sender. Both actions fill the view model through BuildAsync, so recipient count, sender
 * address and SMTP status always come from the server. The POST then checks form validation, SMTP
 * configuration and the recipient list in that order. An invalid form is redisplayed, while the
 * other two failures redirect to the GET with an error in TempData. The plain-text body is turned
 * into HTML, and the send result is reported through Report before redirecting.
 */
using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Dal.Entities;
using EvteZo.Web.Areas.Platform.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using System.Net;

namespace EvteZo.Web.Areas.Platform.Controllers;

/// <summary>
/// Systemweit an alle Vereine senden: schickt anbieterübergreifend an die
/// Info-E-Mail-Adresse jedes Vereins, Absender ist der eingeloggte SuperAdmin.
/// </summary>
[Area("Platform")]
[Authorize(Roles = AppRoles.SuperAdmin)]
public class BroadcastController : Controller
{
    private readonly TenantService _tenantService;
    private readonly SystemSmtpService _systemSmtp;
    private readonly IEmailSender _emailSender;
    private readonly UserManager<ApplicationUser> _userManager;

    public BroadcastController(
        TenantService tenantService,
        SystemSmtpService systemSmtp,
        IEmailSender emailSender,
        UserManager<ApplicationUser> userManager)
    {
        _tenantService = tenantService;
        _systemSmtp = systemSmtp;
        _emailSender = emailSender;
        _userManager = userManager;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        var vm = await BuildAsync(new BroadcastViewModel());
        return View(vm);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    // Mails kosten: der Versand ist gegen E-Mail-Bombing am Mail-Limiter
    // begrenzt statt am hohen Allgemein-Limit.
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("mail")]
    public async Task<IActionResult> Index(BroadcastViewModel model)
    {
        // Runs before validation so a redisplayed form shows current figures, and it replaces any
        // FromAddress the client posted with the logged-in user's address.
        await BuildAsync(model);

        if (!ModelState.IsValid)
        {
            return View(model);
        }

        if (!model.SystemSmtpConfigured)
        {
            TempData["Error"] = "Der System-SMTP ist nicht konfiguriert – bitte zuerst einrichten.";
            return RedirectToAction(nameof(Index));
        }

        // The recipient list is loaded again here rather than reused from BuildAsync, and this
        // count is the one named in the success message.
        var recipients = await _tenantService.GetAllInfoEmailsAsync();
        if (recipients.Count == 0)
        {
            TempData["Error"] = "Es sind keine Empfänger vorhanden (keine Vereins-Info-E-Mails).";
            return RedirectToAction(nameof(Index));
        }

        // Sender: SystemSmtpService verwendet ohnehin den konfigurierten Absender;
        // „Antwort an" setzen wir auf die Adresse des eingeloggten SuperAdmin —
        // wir behaupten nicht den Namen des Netzwerks/Betreibers als Absender.
        var replyTo = model.FromAddress ?? string.Empty;
        // Encodes first, then turns CRLF into LF so no stray carriage return is left before each
        // br tag; for example "a<b\r\nc" becomes "a&lt;b<br>c".
        var html = WebUtility.HtmlEncode(model.Body).Replace("\r\n", "\n").Replace("\n", "<br>");
        var result = await _emailSender.SendSystemBroadcastAsync(replyTo, recipients, model.Subject.Trim(), html);

        this.Report(result, $"Nachricht an {recipients.Count} Vereins-Adresse(n) wurde versendet.", "Versand fehlgeschlagen: ");
        return RedirectToAction(nameof(Index));
    }

    private async Task<BroadcastViewModel> BuildAsync(BroadcastViewModel model)
    {
        model.RecipientCount = (await _tenantService.GetAllInfoEmailsAsync()).Count;
        // Null when no user is found or the user has no email; the POST then sends with an empty
        // reply-to address.
        model.FromAddress = (await _userManager.GetUserAsync(User))?.Email;
        model.SystemSmtpConfigured = await _systemSmtp.IsConfiguredAsync();
        return model;
    }
}
