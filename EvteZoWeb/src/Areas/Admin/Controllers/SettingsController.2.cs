using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Common;
using EvteZo.Dal.Entities;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>
/// Edits the settings of the current club (Tenant): name, info email,
/// currency and logo.
/// </summary>
public class SettingsController : AdminBaseController
{
    private readonly TenantService _tenantService;
    private readonly SignInManager<ApplicationUser> _signInManager;
    private readonly IEmailSender _emailSender;
    private readonly SmtpProviderLinkService _smtpLinkService;
    private readonly SystemSmtpService _systemSmtp;
    private readonly TenantExportService _exportService;

    // Generous limit for raw uploads; the image is downscaled after upload,
    // so the stored image stays small.
    private const long MaxUploadBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Output budget handed to UploadedImage.Prepare together with the 256px edge; the raw upload
    /// is limited separately by MaxUploadBytes.
    /// </summary>
    private const long MaxLogoBytes = 50 * 1024;   // logo stored downscaled to 256px

    public SettingsController(TenantService tenantService,
        SignInManager<ApplicationUser> signInManager,
        IEmailSender emailSender,
        SmtpProviderLinkService smtpLinkService,
        SystemSmtpService systemSmtp,
        TenantExportService exportService)
    {
        _tenantService = tenantService;
        _signInManager = signInManager;
        _emailSender = emailSender;
        _smtpLinkService = smtpLinkService;
        _systemSmtp = systemSmtp;
        _exportService = exportService;
    }

    /// <summary>GET. Loads the settings of the current club and shows the form.</summary>
    [HttpGet]
    public async Task<IActionResult> Index()
    {
        var tenant = await _tenantService.GetByIdAsync(TenantId);
        if (tenant is null) return NotFound();

        // The logo preview and SMTP help links travel via ViewBag, so every path that renders this
        // view must set them again, as RedisplaySettingsAsync does.
        SetLogoPreview(tenant);
        await LoadEmailTabAsync(tenant);

        return View(new SettingsViewModel
        {
            Name = tenant.Name,
            InfoEmail = tenant.InfoEmail,
            Currency = tenant.Currency,
            ShowLogoOnVisitor = tenant.ShowLogoOnVisitor,
            ShowLogoOnMenu = tenant.ShowLogoOnMenu,
            Smtp = await ToSmtpViewModelAsync(tenant)
        });
    }

    // Project an entity to the view model. The password never leaves the server - only a presence flag.
    private async Task<SmtpSettingsViewModel> ToSmtpViewModelAsync(Tenant tenant) => new()
    {
        UseSystemSmtp = tenant.UseSystemSmtp,
        SystemSmtpConfigured = await _systemSmtp.IsConfiguredAsync(),
        Host = tenant.SmtpHost,
        Port = tenant.SmtpPort,
        User = tenant.SmtpUser,
        FromEmail = tenant.SmtpFromEmail,
        FromName = tenant.SmtpFromName,
        UseSsl = tenant.SmtpUseSsl,
        HasStoredPassword = !string.IsNullOrEmpty(tenant.SmtpPassword)
    };

    private async Task LoadEmailTabAsync(Tenant tenant)
    {
        ViewBag.SmtpHelpLinks = await _smtpLinkService.GetAllAsync();
    }

    /// <summary>
    /// POST. Saves the form. Name, info email and currency are validated server-side
    /// - an empty or invalid value is rejected and reported on the form.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Index(SettingsViewModel model, IFormFile? logo, bool removeLogo)
    {
        // A type or size rejection is only recorded here; the early return below keeps settings
        // from being saved with a bad logo.
        if (logo != null && logo.Length > 0 && !IsAcceptedImage(logo))
        {
            ModelState.AddModelError(string.Empty,
                "Bitte ein Bild (JPG, PNG oder GIF) bis 5 MB hochladen.");
        }

        if (!ModelState.IsValid)
        {
            return await RedisplaySettingsAsync(model);
        }

        // Settings are saved before the logo is processed, so a logo failure below still leaves
        // name, e-mail and currency stored.
        var result = await _tenantService.UpdateSettingsAsync(TenantId, model.Name,
            model.InfoEmail, model.Currency, model.ShowLogoOnVisitor, model.ShowLogoOnMenu);
        if (!result.Succeeded)
        {
            foreach (var e in result.Errors) ModelState.AddModelError(string.Empty, e);
            return await RedisplaySettingsAsync(model);
        }

        // removeLogo takes precedence; an upload sent together with it is ignored.
        if (removeLogo)
        {
            await _tenantService.RemoveLogoAsync(TenantId);
        }
        else if (logo != null && logo.Length > 0)
        {
            using var ms = new MemoryStream();
            await logo.CopyToAsync(ms);
            // Any exception from decoding or downscaling is turned into a form error instead of an
            // error page.
            try
            {
                // Downscale so only a small file is ever stored.
                var (data, contentType) = UploadedImage.Prepare(ms.ToArray(), logo.ContentType, MaxLogoBytes, 256);
                await _tenantService.SetLogoAsync(TenantId, data, contentType);
            }
            catch
            {
                ModelState.AddModelError(string.Empty,
                    "Das Logo konnte nicht verarbeitet werden. Bitte ein gültiges Bild verwenden.");
                return await RedisplaySettingsAsync(model);
            }
        }

        TempData["Success"] = "Einstellungen gespeichert.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>POST. SMTP server settings (own tab). Redirects back to the settings area.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Smtp(SmtpSettingsViewModel model)
    {
        var result = await _tenantService.UpdateSmtpAsync(TenantId, model.UseSystemSmtp,
            model.Host, model.Port, model.User, model.Password,
            model.FromEmail, model.FromName, model.UseSsl);

        // Success and failure are both shown after the redirect, because the SMTP tab posts
        // separately from the main form.
        this.Report(result, "E-Mail-Server-Einstellungen gespeichert.", null);
        return RedirectToAction(nameof(Index), new { tab = "email" });
    }

    /// <summary>POST. Sends a test e-mail with the current (saved) SMTP settings.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SendTestEmail(string recipient)
    {
        var tenant = await _tenantService.GetByIdAsync(TenantId);
        if (tenant is null) return NotFound();

        // Which server counts as configured depends on the stored tenant, not on unsaved form
        // input, so the test always uses the saved settings.
        var configured = tenant.UseSystemSmtp
            ? await _systemSmtp.IsConfiguredAsync()
            : tenant.IsSmtpConfigured;

        if (string.IsNullOrWhiteSpace(recipient) || !new EmailAddressAttribute().IsValid(recipient))
        {
            TempData["Error"] = "Bitte eine gültige Ziel-E-Mail-Adresse eingeben.";
        }
        else if (!configured)
        {
            TempData["Error"] = tenant.UseSystemSmtp
                ? "Der System-SMTP der Plattform ist nicht konfiguriert. Bitte einen eigenen Server hinterlegen oder den Plattform-Administrator kontaktieren."
                : "Bitte zuerst die E-Mail-Server-Einstellungen speichern (Host und Absender-Adresse sind erforderlich).";
        }
        else
        {
            // The club name is HTML-encoded in the body; the subject takes it as stored.
            var result = await _emailSender.SendWithResultAsync(recipient.Trim(),
                "Test-E-Mail – " + tenant.Name,
                $"<p>Dies ist eine Test-E-Mail von <strong>{System.Net.WebUtility.HtmlEncode(tenant.Name)}</strong> (Bestell-Bar).</p>" +
                $"<p>Wenn Sie diese Nachricht erhalten, funktioniert der E-Mail-Server.</p>");
            // The recipient is trimmed for both the send and the message so they match what was
            // validated.
            this.Report(result, "Test-E-Mail an " + recipient.Trim() + " wurde versendet.", "Test-E-Mail fehlgeschlagen: ");
        }

        return RedirectToAction(nameof(Index), new { tab = "email" });
    }

    /// <summary>
    /// GET. Exports everything of the current club (events, orders, foods, seats,
    /// settings ...) as a curated Excel workbook. The data are fetched server-side
    /// and streamed back as a download - and stay within the club.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> ExportData()
    {
        var tenant = await _tenantService.GetByIdAsync(TenantId);
        if (tenant is null) return NotFound();

        var bytes = await _exportService.ExportAllAsync();
        // Characters invalid in file names are dropped and spaces become hyphens, e.g. "SV
        // Musterdorf" gives "SV-Musterdorf".
        var safeName = string.Concat(tenant.Name.Split(Path.GetInvalidFileNameChars(),
            StringSplitOptions.RemoveEmptyEntries)).Replace(' ', '-');
        // DateTime.Now uses the server's local time zone, so the date can differ from the user's
        // date around midnight.
        var fileName = $"Bestell-Bar-Export-{safeName}-{DateTime.Now:yyyy-MM-dd}.xlsx";
        return File(bytes,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            fileName);
    }

    /// <summary>
    /// Re-renders the settings page with the user's (possibly invalid) input, so a
    /// server-side validation failure keeps their typed values instead of reverting.
    /// </summary>
    private async Task<IActionResult> RedisplaySettingsAsync(SettingsViewModel model)
    {
        // The tenant may be null here; both helpers accept that, and the SMTP model then keeps
        // whatever was posted.
        var tenant = await _tenantService.GetByIdAsync(TenantId);
        SetLogoPreview(tenant);
        await LoadEmailTabAsync(tenant);
        // Reload the e-mail tab from the stored settings.
        if (tenant != null) model.Smtp = await ToSmtpViewModelAsync(tenant);
        return View(model);
    }

    /// <summary>
    /// The version query string changes whenever the logo is replaced, so browsers fetch the new
    /// image instead of a cached one.
    /// </summary>
    private void SetLogoPreview(Tenant? tenant) =>
        ViewBag.LogoUrl = tenant is { HasLogo: true }
            ? Url.Content($"~/logo/{tenant.Id:N}?v={tenant.LogoVersion:N}")
            : null;

    private static bool IsAcceptedImage(IFormFile file)
    {
        if (file.Length > MaxUploadBytes) return false;
        // Only the browser-declared content type is checked here; actual decoding happens later in
        // UploadedImage.Prepare.
        var type = file.ContentType ?? string.Empty;
        // "image/jpg" is accepted too, as some clients send this non-standard type.
        return type is "image/jpeg" or "image/jpg" or "image/png" or "image/gif";
    }

    /// <summary>
    /// POST. Deletes the current club with all its data once the club name has been
    /// confirmed, then signs the user out.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteData(string? confirmName)
    {
        var tenant = await _tenantService.GetByIdAsync(TenantId);
        if (tenant is null) return NotFound();

        // Ordinal, case-sensitive comparison after trimming the input only: the name must be typed
        // exactly as stored.
        if (!string.Equals(confirmName?.Trim(), tenant.Name, StringComparison.Ordinal))
        {
            TempData["Error"] = "Der eingegebene Vereinsname stimmt nicht überein – es wurde nichts gelöscht.";
            return RedirectToAction(nameof(Index), new { tab = "delete" });
        }

        // Delete everything (incl. users); afterwards no e-mail / role remains.
        await _tenantService.DeleteTenantCompletelyAsync(TenantId);

        // Remove the platform-impersonation cookies of the deleted tenant, so they do
        // not keep pointing at a now non-existent club.
        Response.Cookies.Delete("acting_tenant");
        // Both cookies are deleted with default options, which only matches cookies set without a
        // custom path or domain.
        Response.Cookies.Delete("acting_tenant_name");

        // The current login is gone. Sign out & go to a public page (welcome page).
        await _signInManager.SignOutAsync();
        // TempData is written after sign-out and survives the redirect to the public welcome page.
        TempData["Info"] = "Der Verein und alle zugehörigen Daten wurden vollständig gelöscht.";
        return RedirectToAction("Index", "Home", new { area = "" });
    }
}
