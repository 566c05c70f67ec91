/*
 * Lets the SuperAdmin view and save the platform-wide SMTP settings and send a test e-mail through
 * them. GET Index maps the stored settings into the view model. POST Index saves them through
 * SystemSmtpService and redirects back. SendTestEmail checks the recipient and the stored
 * configuration before sending through IEmailSender. Outcomes reach the redirected page as
 * TempData "Success" or "Error" entries.
 */
using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Platform.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Platform.Controllers;

/// <summary>
/// System-wide SMTP configuration. Only the SuperAdmin may change the shared server.
/// </summary>
[Area("Platform")]
[Authorize(Roles = "SuperAdmin")]
public class SystemSmtpController : Controller
{
    private readonly SystemSmtpService _systemSmtp;
    private readonly IEmailSender _emailSender;

    public SystemSmtpController(SystemSmtpService systemSmtp, IEmailSender emailSender)
    {
        _systemSmtp = systemSmtp;
        _emailSender = emailSender;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        var s = await _systemSmtp.GetAsync();
        // With no stored settings, s is null and the form defaults to port 587 with SSL on. The
        // stored password is not copied into the model; only a flag saying whether one exists is
        // set.
        return View(new SystemSmtpViewModel
        {
            Host = s?.Host,
            Port = s?.Port ?? 587,
            User = s?.User,
            FromEmail = s?.FromEmail,
            FromName = s?.FromName,
            UseSsl = s?.UseSsl ?? true,
            HasStoredPassword = !string.IsNullOrEmpty(s?.Password)
        });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Index(SystemSmtpViewModel model)
    {
        if (!ModelState.IsValid)
        {
            // The flag is recomputed from storage rather than taken from the posted data before
            // the invalid form is shown again.
            model.HasStoredPassword = !string.IsNullOrEmpty((await _systemSmtp.GetAsync())?.Password);
            return View(model);
        }

        await _systemSmtp.UpdateAsync(model.Host, model.Port, model.User, model.Password,
            model.FromEmail, model.FromName, model.UseSsl);

        TempData["Success"] = "System-SMTP-Einstellungen gespeichert.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>Sends a test e-mail through the System-SMTP to verify the configuration.</summary>
    [HttpPost, ValidateAntiForgeryToken, EnableRateLimiting("mail")]
    public async Task<IActionResult> SendTestEmail(string recipient)
    {
        // A blank or malformed recipient ends the request with an error message before any SMTP
        // settings are read.
        if (string.IsNullOrWhiteSpace(recipient) || !new EmailAddressAttribute().IsValid(recipient))
        {
            TempData["Error"] = "Bitte eine gültige Ziel-E-Mail-Adresse eingeben.";
            return RedirectToAction(nameof(Index));
        }

        if (!await _systemSmtp.IsConfiguredAsync())
        {
            TempData["Error"] = "Bitte zuerst die System-SMTP-Einstellungen speichern (Host und Absender-Adresse sind erforderlich).";
            return RedirectToAction(nameof(Index));
        }

        var result = await _emailSender.SendSystemWithResultAsync(
            recipient.Trim(),
            "Test-E-Mail – System-SMTP (Bestell-Bar)",
            "<p>Dies ist eine Test-E-Mail über den <strong>System-SMTP</strong> der Plattform.</p>" +
            "<p>Wenn Sie diese Nachricht erhalten, funktioniert der System-E-Mail-Server.</p>");

        // The recipient is trimmed here just as in the send call, so the message names the address
        // that was actually used.
        this.Report(result, $"Test-E-Mail an {recipient.Trim()} wurde versendet.", "Test-E-Mail fehlgeschlagen: ");
        return RedirectToAction(nameof(Index));
    }
}
