/*
 * Lets an anonymous visitor register a club. The POST creates the tenant and its first admin
 * through TenantService and mails a confirmation link built from an Identity e-mail token. Confirm
 * later validates that token and activates the tenant. Both register actions send the visitor home
 * when system SMTP is not configured. If the mail cannot be sent, the new admin and its tenant are
 * removed again so the visitor can retry.
 */
using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Dal.Entities;
using EvteZo.Web.Infrastructure;
using EvteZo.Web.Models.Account;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace EvteZo.Web.Controllers;

/// <summary>
/// Self-service registration at <c>/Registration/Register</c>: a club
/// (<c>Tenant</c>) plus its first <c>TenantAdmin</c> is created and the club
/// is only activated once the admin confirms their e-mail.
/// </summary>
[AllowAnonymous]
public class RegistrationController : Controller
{
    private readonly TenantService _tenantService;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IEmailSender _emailSender;
    private readonly SystemSmtpProvider _systemSmtp;

    public RegistrationController(TenantService tenantService, UserManager<ApplicationUser> userManager,
        IEmailSender emailSender, SystemSmtpProvider systemSmtp)
    {
        _tenantService = tenantService;
        _userManager = userManager;
        _emailSender = emailSender;
        _systemSmtp = systemSmtp;
    }

    /// <summary>Self-service registration. Hidden unless system SMTP exists.</summary>
    [HttpGet]
    public IActionResult Register()
    {
        if (!_systemSmtp.IsConfigured) return RedirectToAction("Index", "Home");
        return View(new RegisterViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [AnonymousMailEndpoint]
    [EnableRateLimiting("registration")]
    public async Task<IActionResult> Register(RegisterViewModel model)
    {
        // This check is repeated on the POST, so posting the form directly is refused as well.
        if (!_systemSmtp.IsConfigured) return RedirectToAction("Index", "Home");
        if (!ModelState.IsValid) return View(model);

        var result = await _tenantService.SelfRegisterAsync(model.Name, model.InfoEmail, model.Password);
        if (!result.Succeeded)
        {
            // Service errors are attached to the whole form rather than to single fields.
            foreach (var error in result.Errors)
                ModelState.AddModelError(string.Empty, error);
            return View(model);
        }

        var admin = result.Value!;
        var token = await _userManager.GenerateEmailConfirmationTokenAsync(admin);
        // An absolute URL using the current request scheme, because the link is opened from the
        // mail client.
        var confirmationLink = Url.Action(nameof(Confirm), "Registration", new { userId = admin.Id, token }, Request.Scheme)!;

        // Selects the new club as tenant for sending, when the admin has one.
        if (admin.TenantId is { } tenantId)
            HttpContext.UseTenant(tenantId);
        var send = await _emailSender.SendWithResultAsync(
            model.InfoEmail,
            "Vereinsregistrierung bestätigen",
            $"<p>Willkommen! Bestätigen Sie die Registrierung für <strong>{System.Net.WebUtility.HtmlEncode(model.Name)}</strong> " +
            $"und richten Sie den Vereins Administrator ein:</p>" +
            $"<p><a href=\"{confirmationLink}\">Registrierung bestätigen</a></p>");

        if (!send.Succeeded)
        {
            // Rolls back the registration: the user is deleted first, then the tenant is removed
            // if the admin had one.
            await _userManager.DeleteAsync(admin);
            if (admin.TenantId is { } tid)
                await _tenantService.RemoveEmptyTenantAsync(tid);
            ModelState.AddModelError(string.Empty,
                "Die Bestätigungs-E-Mail konnte nicht versendet werden. Bitte versuchen Sie es später erneut.");
            return View(model);
        }

        TempData["Info"] = "Fast geschafft! Wir haben Ihnen eine Bestätigungs-E-Mail gesendet. " +
                               "Bitte bestätigen Sie die Registrierung über den Link.";
        return RedirectToAction("Index", "Home");
    }

    [HttpGet]
    public async Task<IActionResult> Confirm(string userId, string token)
    {
        // Missing parameters, an unknown user and a rejected token all lead to the same Invalid
        // view.
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(token))
            return View("Invalid");

        var user = await _userManager.FindByIdAsync(userId);
        if (user is null) return View("Invalid");

        var result = await _userManager.ConfirmEmailAsync(user, token);
        if (!result.Succeeded) return View("Invalid");

        // Activation is skipped for a user without a tenant; the e-mail is still confirmed.
        if (user.TenantId is { } tenantId)
            await _tenantService.SetActiveAsync(tenantId, true);

        TempData["Info"] = "Registrierung bestätigt. Sie können sich jetzt anmelden.";
        return RedirectToAction("Login", "Account");
    }
}
