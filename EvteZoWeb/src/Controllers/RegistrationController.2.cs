/*
 * Lets an association create its own tenant and administrator account without signing in, and
 * activates that tenant once the emailed link is confirmed. Both Register actions send the visitor
 * home unless system SMTP is configured, since the confirmation mail is the only way to finish.
 * After TenantService creates tenant and admin, an Identity email confirmation token is built into
 * an absolute Confirm link and mailed. If sending fails, the admin user and its empty tenant are
 * removed again. Confirm validates the token through UserManager and only then marks the tenant
 * active.
 */
using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Dal.Entities;
using EvteZo.Web.Infrastructure;
using EvteZo.Web.Models.Account;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Controllers;

/// <summary>
/// Öffentliche Selbstregistrierung: ein Verein legt ein Konto an und erhält seinen
/// eigenen Mandanten mit Administrator.
/// </summary>
[AllowAnonymous]
public class RegistrationController : Controller {
    private readonly TenantService _tenantService;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IEmailSender _emailSender;
    private readonly SystemSmtpProvider _systemSmtp;

    public RegistrationController(TenantService tenantService, UserManager<ApplicationUser> userManager, IEmailSender emailSender, SystemSmtpProvider systemSmtp) {
        _tenantService = tenantService;
        _userManager = userManager;
        _emailSender = emailSender;
        _systemSmtp = systemSmtp;
    }

    /// <summary>Registrierung nur anbieten, wenn Systemmails verschickt werden können.</summary>
    [HttpGet]
    public IActionResult Register() {
        if (!_systemSmtp.IsConfigured) {
            return RedirectToAction("Index", "Home");
        }

        return View(new RegisterViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Register(RegisterViewModel model) {
        // Checked again on POST, since the form can be submitted without going through the GET
        // action.
        if (!_systemSmtp.IsConfigured) {
            return RedirectToAction("Index", "Home");
        }

        if (!ModelState.IsValid) {
            return View(model);
        }

        // Errors from the service are added as model-level messages on the redisplayed form.
        var result = await _tenantService.SelfRegisterAsync(model.Name, model.InfoEmail, model.Password);
        if (!result.Succeeded) {
            foreach (var error in result.Errors) {
                ModelState.AddModelError(string.Empty, error);
            }

            return View(model);
        }

        // Bestätigungslink versenden; schlägt der Versand fehl, werden Konto und leerer Mandant wieder entfernt.
        var admin = result.Value!;
        var code = await _userManager.GenerateEmailConfirmationTokenAsync(admin);
        // Passing Request.Scheme makes Url.Action return an absolute URL, which a link opened from
        // a mail client needs.
        var link = Url.Action(nameof(Confirm), "Registration", new { userId = admin.Id, token = code }, Request.Scheme);
        // When the admin has a tenant id, that tenant is set on the request context before the
        // mail is sent.
        if (admin.TenantId is { } tenantId) {
            HttpContext.UseTenant(tenantId);
        }

        // The association name is HTML-encoded before it goes into the mail body; the link is
        // inserted as generated.
        var send = await _emailSender.SendWithResultAsync(
            model.InfoEmail,
            "Vereinsregistrierung bestätigen",
            $"<p>Willkommen! Bestätigen Sie die Registrierung für <strong>{System.Net.WebUtility.HtmlEncode(model.Name)}</strong> " +
            $"und richten Sie den Vereins Administrator ein:</p>" +
            $"<p><a href=\"{link}\">Registrierung bestätigen</a></p>");

        if (!send.Succeeded) {
            // The user is deleted first, and the tenant is removed only when the admin carried a
            // tenant id.
            await _userManager.DeleteAsync(admin);
            if (admin.TenantId is { } failedTenantId) {
                await _tenantService.RemoveEmptyTenantAsync(failedTenantId);
            }

            ModelState.AddModelError(string.Empty, "Die Bestätigungs-E-Mail konnte nicht versendet werden. Bitte versuchen Sie es später erneut.");
            return View(model);
        }

        TempData["Info"] = "Fast geschafft! Wir haben Ihnen eine Bestätigungs-E-Mail gesendet. Bitte bestätigen Sie die Registrierung über den Link.";
        return RedirectToAction("Index", "Home");
    }

    /// <summary>
    /// Aktiviert das selbstregistrierte Vereins-Konto nach Klick auf den Bestätigungs-Link in der E-Mail.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Confirm(string userId, string? token) {
        // A missing id or token, an unknown user and a rejected token all lead to the same Invalid
        // view.
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(token)) {
            return View("Invalid");
        }

        var user = await _userManager.FindByIdAsync(userId);
        if (user is null) {
            return View("Invalid");
        }

        var result = await _userManager.ConfirmEmailAsync(user, token);
        if (result.Succeeded) {
            // Erst nach bestätigter E-Mail-Adresse wird der Mandant aktiviert.
            if (user.TenantId is { } tenantId) {
                // Runs only after ConfirmEmailAsync succeeds; a user without a tenant id is
                // confirmed but no tenant changes.
                await _tenantService.SetActiveAsync(tenantId, true);
            }

            TempData["Info"] = "Registrierung bestätigt. Sie können sich jetzt anmelden.";
            return RedirectToAction("Login", "Account");
        }

        return View("Invalid");
    }
}
