
/*
 * Handles password sign-in, the two-factor sign-in steps, the signed-in user's own account page
 * and the e-mail password reset. Login runs the password check; when Identity answers
 * RequiresTwoFactor, a configured emergency path may sign a SuperAdmin in at once, otherwise the
 * user moves on to LoginTwoFactor or LoginRecoveryCode, which find the pending user through
 * Identity's temporary two-factor cookie. Every successful sign-in ends in
 * RedirectAfterLoginAsync, which stamps the login time and picks the landing page. The account
 * page is built by BuildMyAccountViewModelAsync, and the enable, disable and regenerate actions
 * change the two-factor state and then show fresh recovery codes or return to the two-factor tab.
 * Password reset works only when system SMTP is configured and answers the same way whether or not
 * the address exists.
 */
using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Common.Security;
using EvteZo.Dal.Entities;
using EvteZo.Web.Infrastructure;
using EvteZo.Web.Models.Account;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace EvteZo.Web.Controllers;

public class AccountController : Controller
{
    private readonly SignInManager<ApplicationUser> _signInManager;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly UserService _users;
    private readonly IEmailSender _emailSender;
    private readonly SystemSmtpProvider _systemSmtp;
    private readonly QrCodeService _qrCodes;
    private readonly IConfiguration _configuration;
    private readonly ILogger<AccountController> _logger;

    /// <summary>
    /// Size of each recovery code set, used both when two-factor is enabled and when codes are
    /// regenerated; every new set replaces the old one.
    /// </summary>
    private const int RecoveryCodeCount = 10;
    /// <summary>
    /// Tab key passed as the tab route value on redirects and as ViewData["Tab"] on re-renders, so
    /// the account page opens on its two-factor section.
    /// </summary>
    public const string TwoFactorTab = "2fa";
    /// <summary>
    /// Configuration key read by TryPlatformEmergencyAccessAsync; a missing key reads as false, so
    /// the bypass is off unless it is set explicitly.
    /// </summary>
    public const string EmergencyAccessSetting = "Security:SuperAdminTwoFactorBypass";

    public AccountController(SignInManager<ApplicationUser> signInManager,
        UserManager<ApplicationUser> userManager,
        UserService users,
        IEmailSender emailSender,
        SystemSmtpProvider systemSmtp,
        QrCodeService qrCodes,
        IConfiguration configuration,
        ILogger<AccountController> logger)
    {
        _signInManager = signInManager;
        _userManager = userManager;
        _users = users;
        _emailSender = emailSender;
        _systemSmtp = systemSmtp;
        _qrCodes = qrCodes;
        _configuration = configuration;
        _logger = logger;
    }

    [HttpGet, AllowAnonymous]
    public IActionResult Login(string? returnUrl = null)
    {
        ViewBag.PasswordResetEnabled = _systemSmtp.IsConfigured;
        return View(new LoginViewModel { ReturnUrl = returnUrl });
    }

    /// <summary>
    /// Besides Identity lockout, password attempts are throttled by the rate-limiting policy named
    /// "login".
    /// </summary>
    [HttpPost, AllowAnonymous, ValidateAntiForgeryToken, EnableRateLimiting("login")]
    public async Task<IActionResult> Login(LoginViewModel model)
    {
        ViewBag.PasswordResetEnabled = _systemSmtp.IsConfigured;
        if (!ModelState.IsValid) return View(model);

        // With lockoutOnFailure each wrong password counts toward lockout; locked-out and
        // not-allowed results fall through to the generic error below.
        var result = await _signInManager.PasswordSignInAsync(
            model.Email, model.Password, model.RememberMe, lockoutOnFailure: true);

        if (result.Succeeded)
        {
            // The user is loaded again by e-mail because the sign-in result carries no user, and
            // RedirectAfterLoginAsync needs the entity to stamp LastLoginAt and check roles; a
            // null user is handled there.
            var user = await _userManager.FindByEmailAsync(model.Email);
            return await RedirectAfterLoginAsync(user, model.ReturnUrl);
        }

        // RequiresTwoFactor means the password was right, but Identity has only stored the pending
        // user in its temporary two-factor cookie instead of signing in.
        if (result.RequiresTwoFactor)
        {
            // The emergency path is tried only here, after the password has been verified, and it
            // returns null for anyone it does not apply to.
            var emergencyUser = await TryPlatformEmergencyAccessAsync(model.Email, model.RememberMe);
            if (emergencyUser is not null)
                return await RedirectAfterLoginAsync(emergencyUser, model.ReturnUrl);

            // rememberMe travels in the query so the second step can still make the final cookie
            // persistent.
            return RedirectToAction(nameof(LoginTwoFactor),
                new { returnUrl = model.ReturnUrl, rememberMe = model.RememberMe });
        }

        // One message for every other failure, including lockout, so the response does not reveal
        // which case applied.
        ModelState.AddModelError(string.Empty, "Anmeldung fehlgeschlagen. Bitte E-Mail und Passwort prüfen.");
        return View(model);
    }

    /// <summary>
    /// Second sign-in step: the password was correct but the account has two-factor on, the user id
    /// was parked in a temporary cookie by <see cref="SignInManager{TUser}"/>, and now needs the 6-digit
    /// code from the authenticator app.
    /// </summary>
    [HttpGet, AllowAnonymous]
    public async Task<IActionResult> LoginTwoFactor(string? returnUrl, bool rememberMe)
    {
        // Null when the temporary two-factor cookie is missing or expired, for example when this
        // page is opened directly, so the user starts again at the password step.
        var user = await _signInManager.GetTwoFactorAuthenticationUserAsync();
        if (user is null) return RedirectToAction(nameof(Login));

        return View(new LoginTwoFactorViewModel { ReturnUrl = returnUrl, RememberMe = rememberMe });
    }

    [HttpPost, AllowAnonymous, ValidateAntiForgeryToken]
    public async Task<IActionResult> LoginTwoFactor(LoginTwoFactorViewModel model)
    {
        // Checked again on POST because the temporary cookie can expire between showing the form
        // and submitting it.
        var user = await _signInManager.GetTwoFactorAuthenticationUserAsync();
        if (user is null) return RedirectToAction(nameof(Login));
        if (!ModelState.IsValid) return View(model);

        // Authenticator apps show "123 456"; Identity wants the bare digits.
        var result = await _signInManager.TwoFactorAuthenticatorSignInAsync(
            AuthenticatorUri.NormalizeCode(model.Code),
            model.RememberMe,
            model.RememberMachine);

        // The pending user loaded above is passed on because the sign-in result does not carry it;
        // with RememberMachine set, Identity also stores a cookie that skips this step on this
        // browser until ForgetTwoFactorClientAsync removes it.
        if (result.Succeeded)
            return await RedirectAfterLoginAsync(user, model.ReturnUrl);

        // Wrong codes count toward the same lockout as wrong passwords, so IsLockedOut picks the
        // wait message instead of the wrong-code message.
        ModelState.AddModelError(string.Empty, result.IsLockedOut
            ? "Zu viele Fehlversuche. Bitte in einigen Minuten erneut versuchen."
            : "Der Code stimmt nicht. Bitte den aktuellen Code aus der App eingeben.");
        return View(model);
    }

    /// <summary>
    /// Alternative second sign-in step for when the authenticator app is not at hand: the user
    /// redeems one of their one-time recovery codes instead.
    /// </summary>
    [HttpGet, AllowAnonymous]
    public async Task<IActionResult> LoginRecoveryCode(string? returnUrl, bool rememberMe)
    {
        var user = await _signInManager.GetTwoFactorAuthenticationUserAsync();
        if (user is null) return RedirectToAction(nameof(Login));

        return View(new LoginRecoveryCodeViewModel { ReturnUrl = returnUrl, RememberMe = rememberMe });
    }

    [HttpPost, AllowAnonymous, ValidateAntiForgeryToken]
    public async Task<IActionResult> LoginRecoveryCode(LoginRecoveryCodeViewModel model)
    {
        var user = await _signInManager.GetTwoFactorAuthenticationUserAsync();
        if (user is null) return RedirectToAction(nameof(Login));
        if (!ModelState.IsValid) return View(model);

        // A successful redemption consumes the code, so the count read below already excludes it
        // and the same code cannot be used again.
        var result = await _signInManager.TwoFactorRecoveryCodeSignInAsync(
            AuthenticatorUri.NormalizeRecoveryCode(model.Code));

        if (result.Succeeded)
        {
            // Redeeming the last one otherwise locks the account out for good, so warn.
            var remaining = await _userManager.CountRecoveryCodesAsync(user);
            // Example: with 10 codes issued and 3 redeemed so far, remaining is 7 and the message
            // names 7; only at 0 does it ask for new codes.
            TempData["Info"] = remaining == 0
                ? "Das war Ihr letzter Wiederherstellungscode. Bitte erzeugen Sie unter «Mein Konto» neue Codes."
                : $"Wiederherstellungscode verwendet. Es sind noch {remaining} Codes übrig.";

            return await RedirectAfterLoginAsync(user, model.ReturnUrl);
        }

        ModelState.AddModelError(string.Empty, result.IsLockedOut
            ? "Zu viele Fehlversuche. Bitte in einigen Minuten erneut versuchen."
            : "Dieser Wiederherstellungscode ist ungültig oder bereits verbraucht.");
        return View(model);
    }

    [HttpGet, Authorize]
    public async Task<IActionResult> Index()
    {
        // Resolves the user from the auth cookie's id; null when that account no longer exists,
        // which sends the caller back to Login.
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return RedirectToAction(nameof(Login));

        return View(await BuildMyAccountViewModelAsync(user));
    }

    [HttpPost, Authorize, ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateProfile(ProfileViewModel model)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return RedirectToAction(nameof(Login));

        // An invalid model skips the update but still falls through to re-render the page with the
        // posted values.
        if (ModelState.IsValid)
        {
            var result = await _users.UpdateOwnProfileAsync(user.Id, model.DisplayName, model.Email);
            if (result.Succeeded)
            {
                // The name shown in the header comes from the cookie, not the database.
                await _signInManager.RefreshSignInAsync(user);
                TempData["Success"] = "Ihre Angaben wurden gespeichert.";
                return RedirectToAction(nameof(Index));
            }

            foreach (var error in result.Errors) ModelState.AddModelError(string.Empty, error);
        }

        // The whole page model is rebuilt from the database, then the profile part is replaced by
        // the posted values so the user's input and errors stay on screen.
        var account = await BuildMyAccountViewModelAsync(user);
        account.Profile = model;
        return View(nameof(Index), account);
    }

    /// <summary>
    /// Enables two-factor. The caller must prove they hold the secret by typing a current code first;
    /// otherwise a typo in the secret could lock them out on the very next sign-in.
    /// </summary>
    [HttpPost, Authorize, ValidateAntiForgeryToken]
    public async Task<IActionResult> EnableTwoFactor(TwoFactorViewModel model)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return RedirectToAction(nameof(Login));

        // The code is only checked when the model is valid, because && stops at the first false.
        if (ModelState.IsValid && await VerifyCurrentCodeAsync(user, model.Code))
        {
            // Enabling happens before the codes are generated, so the codes shown always belong to
            // an account that has two-factor on.
            await _userManager.SetTwoFactorEnabledAsync(user, true);

            // Shown ONCE. Wipe any older set so the two cannot be mixed up.
            var codes = await _userManager.GenerateNewTwoFactorRecoveryCodesAsync(user, RecoveryCodeCount);

            TempData["Success"] = "Die Zwei-Faktor-Authentifizierung ist jetzt aktiv.";
            // A null result becomes an empty list so the view always gets a list.
            return View("RecoveryCodes", codes?.ToList() ?? new List<string>());
        }

        // Reached with a valid model only when the code check failed; an invalid model keeps its
        // own field errors and gets no extra message.
        if (ModelState.IsValid)
        {
            ModelState.AddModelError(string.Empty,
                "Der Code stimmt nicht. Bitte den aktuellen Code aus der App eingeben.");
            // Dropping the Code entry from ModelState keeps the re-rendered input from showing the
            // rejected code again.
            ModelState.Remove(nameof(model.Code));
        }

        // A re-render carries no tab query value, so ViewData tells the page to open on the
        // two-factor section.
        ViewData["Tab"] = TwoFactorTab;
        return View(nameof(Index), await BuildMyAccountViewModelAsync(user));
    }

    /// <summary>
    /// Turning 2FA off removes the security gate for the account, so it demands the current password.
    /// A stolen, unlocked session must not be enough to strip it.
    /// </summary>
    [HttpPost, Authorize, ValidateAntiForgeryToken]
    public async Task<IActionResult> DisableTwoFactor(string? password)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return RedirectToAction(nameof(Login));

        // VerifyPasswordAsync rejects a null or empty password without calling Identity.
        if (!await VerifyPasswordAsync(user, password))
        {
            TempData["Error"] = "Das Passwort stimmt nicht. Die Zwei-Faktor-Authentifizierung bleibt aktiv.";
            return RedirectToAction(nameof(Index), new { tab = TwoFactorTab });
        }

        // Two-factor is switched off first; the key and codes are reset afterwards so nothing from
        // the old setup can be reused.
        await _userManager.SetTwoFactorEnabledAsync(user, false);

        // Back to a virgin state: enabling again starts from a fresh random secret.
        await _userManager.ResetAuthenticatorKeyAsync(user);
        // Generating zero codes replaces the stored set with an empty one, so earlier recovery
        // codes stop working.
        await _userManager.GenerateNewTwoFactorRecoveryCodesAsync(user, 0);

        // Removes the remember-this-browser cookie for the current browser, so a later sign-in
        // here will not skip the second step.
        await _signInManager.ForgetTwoFactorClientAsync();

        TempData["Success"] = "Die Zwei-Faktor-Authentifizierung wurde deaktiviert.";
        return RedirectToAction(nameof(Index), new { tab = TwoFactorTab });
    }

    [HttpPost, Authorize, ValidateAntiForgeryToken]
    public async Task<IActionResult> RegenerateRecoveryCodes(string? password)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return RedirectToAction(nameof(Login));

        // Codes only make sense with two-factor on; otherwise the user is sent back to the tab
        // without any message.
        if (!await _userManager.GetTwoFactorEnabledAsync(user))
            return RedirectToAction(nameof(Index), new { tab = TwoFactorTab });

        if (!await VerifyPasswordAsync(user, password))
        {
            TempData["Error"] = "Das Passwort stimmt nicht. Die bisherigen Wiederherstellungscodes gelten weiter.";
            return RedirectToAction(nameof(Index), new { tab = TwoFactorTab });
        }

        // The new set replaces the old one, which is why the success message says the earlier
        // codes no longer count.
        var codes = await _userManager.GenerateNewTwoFactorRecoveryCodesAsync(user, RecoveryCodeCount);
        TempData["Success"] = "Neue Wiederherstellungscodes wurden erzeugt. Die bisherigen gelten nicht mehr.";
        return View("RecoveryCodes", codes?.ToList() ?? new List<string>());
    }

    /// <summary>
    /// Notzugang für den Plattformadministrator: Ist die Einstellung aktiv und gehört die Adresse einem
    /// SuperAdmin, wird nach korrektem Passwort ohne zweiten Faktor angemeldet. Jede Benutzung steht im Log.
    /// </summary>
    private async Task<ApplicationUser?> TryPlatformEmergencyAccessAsync(string email, bool isPersistent)
    {
        // Returns null at once unless the setting is true, so by default every user goes through
        // the normal second step.
        if (!_configuration.GetValue<bool>(EmergencyAccessSetting)) return null;

        var user = await _userManager.FindByEmailAsync(email);
        // Any account that is not a SuperAdmin gets null here and continues to LoginTwoFactor as
        // usual.
        if (user is null || !await _userManager.IsInRoleAsync(user, "SuperAdmin")) return null;

        // Erst das Zwischen-Cookie des 2FA-Schritts entfernen, dann regulär anmelden.
        await HttpContext.SignOutAsync(IdentityConstants.TwoFactorUserIdScheme);
        // isPersistent comes from the login form's RememberMe, so the cookie lifetime matches a
        // normal sign-in.
        await _signInManager.SignInAsync(user, isPersistent);

        // Logged as a warning on every use, naming the setting so an operator knows what to switch
        // back.
        _logger.LogWarning(
            "Notzugang: SuperAdmin {Email} wurde ohne zweiten Faktor angemeldet, weil " +
            "{Setting} aktiv ist. Diese Einstellung nach der Wiederherstellung wieder auf false setzen.",
            email, EmergencyAccessSetting);
        return user;
    }

    /// <summary>
    /// Checks the code against the user's current authenticator key without signing in, which is
    /// what setup needs before two-factor is on.
    /// </summary>
    private Task<bool> VerifyCurrentCodeAsync(ApplicationUser user, string? code) =>
        _userManager.VerifyTwoFactorTokenAsync(
            user, _userManager.Options.Tokens.AuthenticatorTokenProvider,
            AuthenticatorUri.NormalizeCode(code));

    /// <summary>
    /// A null or empty password is rejected before CheckPasswordAsync is reached.
    /// </summary>
    private async Task<bool> VerifyPasswordAsync(ApplicationUser user, string? password) =>
        !string.IsNullOrEmpty(password) && await _userManager.CheckPasswordAsync(user, password);

    private async Task<MyAccountViewModel> BuildMyAccountViewModelAsync(ApplicationUser user)
    {
        // A null e-mail becomes an empty string so the profile form binds to a non-null value.
        return new MyAccountViewModel
        {
            Profile = new ProfileViewModel { DisplayName = user.DisplayName, Email = user.Email ?? string.Empty },
            TwoFactor = await BuildTwoFactorViewModelAsync(user)
        };
    }

    private async Task<TwoFactorViewModel> BuildTwoFactorViewModelAsync(ApplicationUser user)
    {
        var enabled = await _userManager.GetTwoFactorEnabledAsync(user);
        var key = await _userManager.GetAuthenticatorKeyAsync(user);
        // On the first visit an account has no key yet, so one is created here; merely viewing the
        // account page can therefore write a new key to the store.
        if (string.IsNullOrEmpty(key))
        {
            await _userManager.ResetAuthenticatorKeyAsync(user);
            key = await _userManager.GetAuthenticatorKeyAsync(user);
        }

        var instance = _configuration["Installation:Label"];
        // A blank label gives just the base issuer; a label such as " Nord " is trimmed and
        // appended after a space, so several installations show apart in the app.
        var issuer = string.IsNullOrWhiteSpace(instance) ? "Bestell-Bar" : "Bestell-Bar " + instance.Trim();
        // The authenticator app files each code under this; falls back to the user name
        // when the account has no address.
        var accountLabel = user.Email ?? user.UserName ?? string.Empty;

        // While enabled the key and QR code are left empty and only the remaining recovery code
        // count is filled; while disabled the count is 0 and the setup data is shown.
        return new TwoFactorViewModel
        {
            IsEnabled = enabled,
            // Only shown while setting up; once enabled the secret is no longer displayed.
            SharedKey = enabled ? string.Empty : AuthenticatorUri.FormatKey(key ?? string.Empty),
            QrDataUri = enabled || string.IsNullOrEmpty(key)
                ? string.Empty
                : _qrCodes.RenderPngDataUri(AuthenticatorUri.Build(issuer, accountLabel, key), 8),
            RecoveryCodesLeft = enabled ? await _userManager.CountRecoveryCodesAsync(user) : 0
        };
    }

    [HttpPost, Authorize, ValidateAntiForgeryToken]
    public async Task<IActionResult> Logout()
    {
        // Identity's sign-out clears the application cookie together with its external and
        // temporary two-factor cookies.
        await _signInManager.SignOutAsync();
        return RedirectToAction(nameof(Login));
    }

    [HttpGet, AllowAnonymous]
    public IActionResult AccessDenied() => View();

    [HttpGet, AllowAnonymous]
    public IActionResult ForgotPassword()
    {
        // Without system SMTP no reset mail can be sent, so the page is not offered at all.
        if (!_systemSmtp.IsConfigured) return RedirectToAction(nameof(Login));
        return View(new ForgotPasswordViewModel());
    }

    /// <summary>
    /// Mail sending is throttled by the rate-limiting policy named "mail".
    /// </summary>
    [HttpPost, AllowAnonymous, ValidateAntiForgeryToken,
     AnonymousMailEndpoint, EnableRateLimiting("mail")]
    public async Task<IActionResult> ForgotPassword(ForgotPasswordViewModel model)
    {
        if (!_systemSmtp.IsConfigured) return RedirectToAction(nameof(Login));

        if (!ModelState.IsValid) return View(model);

        // A mail goes out only for a known address, but the response below is the same either way.
        var user = await _userManager.FindByEmailAsync(model.Email);
        if (user is not null)
        {
            var token = await _userManager.GeneratePasswordResetTokenAsync(user);
            // Passing Request.Scheme makes the link absolute, which a link in an e-mail needs.
            var url = Url.Action(nameof(ResetPassword), "Account",
                new { email = model.Email, token }, Request.Scheme);

            await _emailSender.SendAsync(model.Email, "Passwort zurücksetzen",
                $"<p>Sie haben das Zurücksetzen Ihres Passworts angefordert.</p>" +
                $"<p><a href=\"{url}\">Hier neues Passwort setzen</a></p>" +
                $"<p>Falls Sie das nicht waren, können Sie diese E-Mail ignorieren.</p>");
        }

        // Same outcome for every input: must not reveal whether an address is registered.
        TempData["Info"] = "Falls ein Konto mit dieser E-Mail existiert, wurde ein Link zum Zurücksetzen gesendet.";
        return RedirectToAction(nameof(Login));
    }

    [HttpGet, AllowAnonymous]
    public IActionResult ResetPassword(string? email, string? token)
    {
        // A link with either value missing shows the invalid view instead of an empty form.
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(token))
            return View("Invalid");

        return View(new ResetPasswordViewModel { Email = email, Token = token });
    }

    [HttpPost, AllowAnonymous, ValidateAntiForgeryToken]
    public async Task<IActionResult> ResetPassword(ResetPasswordViewModel model)
    {
        if (!ModelState.IsValid) return View(model);

        var user = await _userManager.FindByEmailAsync(model.Email);
        if (user is not null)
        {
            // Identity checks both the token and the password rules here.
            var result = await _userManager.ResetPasswordAsync(user, model.Token, model.Password);
            if (result.Succeeded)
            {
                TempData["Info"] = "Ihr Passwort wurde geändert. Bitte melden Sie sich an.";
                return RedirectToAction(nameof(Login));
            }

            // Identity's error descriptions are shown as model-level messages in the form's
            // summary.
            foreach (var error in result.Errors)
                ModelState.AddModelError(string.Empty, error.Description);
            return View(model);
        }

        // No hint about whether the address belongs to an account.
        TempData["Info"] = "Ihr Passwort wurde geändert. Bitte melden Sie sich an.";
        return RedirectToAction(nameof(Login));
    }

    // ---- Internal ----

    private async Task<IActionResult> RedirectAfterLoginAsync(ApplicationUser? user, string? returnUrl)
    {
        if (user is not null)
        {
            // The login time is stored in UTC on every successful path, including the recovery
            // code and emergency paths.
            user.LastLoginAt = DateTime.UtcNow;
            await _userManager.UpdateAsync(user);
        }

        // Only a local return URL is followed, so a crafted value cannot send the user off-site.
        if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
            return Redirect(returnUrl);

        if (user is not null)
        {
            // SuperAdmin is checked before TenantAdmin, so a user holding both roles lands in the
            // Platform area.
            if (await _userManager.IsInRoleAsync(user, "SuperAdmin"))
                return RedirectToAction("Index", "Home", new { area = "Platform" });

            if (await _userManager.IsInRoleAsync(user, "TenantAdmin"))
                return RedirectToAction("Index", "Home", new { area = "Admin" });
        }

        // Users without either role, or an unknown user, go to the public start page.
        return RedirectToAction("Index", "Home");
    }
}
