/*
 * Handles sign-in, sign-out and password reset by email for Identity users. A successful login
 * post goes through SignInManager with lockout counting, then to RedirectAfterLoginAsync, which
 * picks a local return URL or a landing area by role. The reset flow works only while the system
 * SMTP provider reports it is configured. ForgotPassword mails a tokenized link to ResetPassword,
 * whose GET carries email and token into the form and whose POST hands them to UserManager. Both
 * reset steps answer an unknown email the same way they answer a known one.
 */
using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Dal.Entities;
using EvteZo.Web.Models.Account;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Controllers;

public class AccountController : Controller
{
    private readonly SignInManager<ApplicationUser> _signInManager;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IEmailSender _emailSender;
    /// <summary>
    /// Its IsConfigured flag gates the whole reset flow and the reset option on the login page.
    /// </summary>
    private readonly SystemSmtpProvider _systemSmtp;

    public AccountController(
        SignInManager<ApplicationUser> signInManager,
        UserManager<ApplicationUser> userManager,
        IEmailSender emailSender,
        SystemSmtpProvider systemSmtp)
    {
        _signInManager = signInManager;
        _userManager = userManager;
        _emailSender = emailSender;
        _systemSmtp = systemSmtp;
    }

    [AllowAnonymous]
    [HttpGet]
    public IActionResult Login(string? returnUrl = null)
    {
        ViewBag.PasswordResetEnabled = _systemSmtp.IsConfigured;
        return View(new LoginViewModel { ReturnUrl = returnUrl });
    }

    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    [HttpPost]
    public async Task<IActionResult> Login(LoginViewModel model)
    {
        // Set again on the post because every failure path re-renders the login view, which reads
        // this flag.
        ViewBag.PasswordResetEnabled = _systemSmtp.IsConfigured;
        if (!ModelState.IsValid)
            return View(model);

        // lockoutOnFailure counts each failed password toward Identity's lockout, and any result
        // that did not succeed, a lockout included, gets the same generic error below.
        var result = await _signInManager.PasswordSignInAsync(model.Email, model.Password, model.RememberMe, lockoutOnFailure: true);
        if (result.Succeeded)
            return await RedirectAfterLoginAsync(model.Email, model.ReturnUrl);

        ModelState.AddModelError(string.Empty, "Anmeldung fehlgeschlagen. Bitte E-Mail und Passwort prüfen.");
        return View(model);
    }

    [Authorize]
    [ValidateAntiForgeryToken]
    [HttpPost]
    public async Task<IActionResult> Logout()
    {
        await _signInManager.SignOutAsync();
        return RedirectToAction(nameof(Login));
    }

    [AllowAnonymous]
    [HttpGet]
    public IActionResult AccessDenied() => View();

    [AllowAnonymous]
    [HttpGet]
    public IActionResult ForgotPassword()
    {
        // Checked on both GET and POST, so a direct post cannot send mail while SMTP is not
        // configured.
        if (!_systemSmtp.IsConfigured) return RedirectToAction(nameof(Login));
        return View(new ForgotPasswordViewModel());
    }

    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    [HttpPost]
    public async Task<IActionResult> ForgotPassword(ForgotPasswordViewModel model)
    {
        if (!_systemSmtp.IsConfigured) return RedirectToAction(nameof(Login));
        if (!ModelState.IsValid) return View(model);

        var user = await _userManager.FindByEmailAsync(model.Email);
        if (user is not null)
        {
            var token = await _userManager.GeneratePasswordResetTokenAsync(user);
            // Passing Request.Scheme makes Url.Action build an absolute link, which a mail client
            // needs; email and token travel as query values that the ResetPassword GET reads back.
            var link = Url.Action(nameof(ResetPassword), "Account", new { email = model.Email, token }, Request.Scheme);
            await _emailSender.SendAsync(model.Email, "Passwort zurücksetzen",
                $"<p>Sie haben das Zurücksetzen Ihres Passworts angefordert.</p>" +
                $"<p><a href=\"{link}\">Hier neues Passwort setzen</a></p>" +
                $"<p>Falls Sie das nicht waren, können Sie diese E-Mail ignorieren.</p>");
        }

        // Always show the same message, whether or not the account exists (no user enumeration).
        TempData["Info"] = "Falls ein Konto mit dieser E-Mail existiert, wurde ein Link zum Zurücksetzen gesendet.";
        return RedirectToAction(nameof(Login));
    }

    [AllowAnonymous]
    [HttpGet]
    public IActionResult ResetPassword(string email, string? token)
    {
        // A link missing either value cannot be completed, so the Invalid view replaces the form.
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(token))
            return View("Invalid");
        return View(new ResetPasswordViewModel { Email = email, Token = token });
    }

    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    [HttpPost]
    public async Task<IActionResult> ResetPassword(ResetPasswordViewModel model)
    {
        if (!ModelState.IsValid) return View(model);

        var user = await _userManager.FindByEmailAsync(model.Email);
        if (user is not null)
        {
            // Identity checks the token against this user; a rejected token or password comes back
            // as errors that are shown on the re-rendered form.
            var result = await _userManager.ResetPasswordAsync(user, model.Token, model.Password);
            if (result.Succeeded)
            {
                TempData["Info"] = "Ihr Passwort wurde geändert. Bitte melden Sie sich an.";
                return RedirectToAction(nameof(Login));
            }
            foreach (var e in result.Errors) ModelState.AddModelError(string.Empty, e.Description);
            return View(model);
        }

        // An unknown email gets the same success message as a real reset, matching the
        // ForgotPassword rule, and no password is changed.
        TempData["Info"] = "Ihr Passwort wurde geändert. Bitte melden Sie sich an.";
        return RedirectToAction(nameof(Login));
    }

    private async Task<IActionResult> RedirectAfterLoginAsync(string email, string? returnUrl)
    {
        // IsLocalUrl turns away absolute URLs to other hosts, so only same-site return targets are
        // followed before the role defaults apply.
        if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
            return Redirect(returnUrl);

        var user = await _userManager.FindByEmailAsync(email);
        if (user is not null)
        {
            // SuperAdmin is checked first, so a user in both roles lands on the platform tenant
            // list. A user with neither role, or no user found, goes to the public home page.
            if (await _userManager.IsInRoleAsync(user, "SuperAdmin"))
                return RedirectToAction("Index", "Tenants", new { area = "Platform" });
            if (await _userManager.IsInRoleAsync(user, "TenantAdmin"))
                return RedirectToAction("Index", "Home", new { area = "Admin" });
        }

        return RedirectToAction("Index", "Home");
    }
}
