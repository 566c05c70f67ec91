/*
 * Edits the single stored system SMTP configuration and sends a test e-mail through it. GET maps
 * the stored settings into the view model. The stored password is never copied into the model;
 * only the HasStoredPassword flag tells the view that one exists. POST saves all fields through
 * UpdateAsync and redirects. SendTestEmail checks the recipient address first, then
 * IsConfiguredAsync, then sends a fixed HTML test message and reports the result.
 */
using System.ComponentModel.DataAnnotations;
using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Platform.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Platform.Controllers;

/// <summary>
/// Zentraler SMTP-Server für System-E-Mails (u. a. Broadcasts).
/// Nur die Plattform-Admins pflegen diese Einstellungen.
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
        // With nothing stored yet, s is null, so the form opens with port 587, SSL on,
        // HasStoredPassword false and empty text fields.
        var model = new SystemSmtpViewModel
        {
            Host = s?.Host,
            Port = s?.Port ?? 587,
            User = s?.User,
            FromEmail = s?.FromEmail,
            FromName = s?.FromName,
            UseSsl = s?.UseSsl ?? true,
            HasStoredPassword = !string.IsNullOrEmpty(s?.Password),
        };
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Index(SystemSmtpViewModel model)
    {
        if (!ModelState.IsValid)
        {
            // The flag is read again from storage instead of taken from the form, so the form
            // shown after a failed validation still matches what is really saved.
            model.HasStoredPassword = !string.IsNullOrEmpty((await _systemSmtp.GetAsync())?.Password);
            return View(model);
        }

        await _systemSmtp.UpdateAsync(model.Host, model.Port, model.User, model.Password,
            model.FromEmail, model.FromName, model.UseSsl);
        TempData["Success"] = "System-SMTP-Einstellungen gespeichert.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SendTestEmail(string recipient)
    {
        // The explicit null or whitespace check comes first because EmailAddressAttribute.IsValid
        // returns true for null.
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

        // The address is trimmed before sending, and the same trimmed form appears in the success
        // text.
        var result = await _emailSender.SendSystemWithResultAsync(
            recipient.Trim(),
            "Test-E-Mail – System-SMTP (Bestell-Bar)",
            "<p>Dies ist eine Test-E-Mail über den <strong>System-SMTP</strong> der Plattform.</p>" +
            "<p>Wenn Sie diese Nachricht erhalten, funktioniert der System-E-Mail-Server.</p>");
        this.Report(result, $"Test-E-Mail an {recipient.Trim()} wurde versendet.", "Test-E-Mail fehlgeschlagen: ");
        return RedirectToAction(nameof(Index));
    }
}
