/*
 * Handles the current tenant's own settings: an overview page, master data and logo, SMTP
 * configuration with a test mail, a data export and full deletion. GET pages load the tenant by
 * TenantId and map it with ToViewModelAsync, which nests the SMTP part built by
 * ToSmtpViewModelAsync. The Details POST shows the unsaved form again on errors through
 * RedisplaySettingsAsync. Smtp, SendTestEmail and DeleteData instead leave a message in TempData
 * and redirect. DeleteData removes the data, clears the acting-tenant cookies and then signs the
 * user out.
 */
using EvteZo.Bll.Services;
using EvteZo.Dal.Entities;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using EvteZo.Bll;
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Controllers
{
    public class SettingsController : AdminBaseController
    {
        private readonly TenantService _tenantService;
        private readonly SignInManager<ApplicationUser> _signInManager;
        private readonly IEmailSender _emailSender;
        private readonly SmtpProviderLinkService _smtpLinkService;
        private readonly SystemSmtpService _systemSmtp;
        private readonly TenantExportService _exportService;
        private readonly AdminOverviewBuilder _overview;

        public SettingsController(
            TenantService tenantService,
            SignInManager<ApplicationUser> signInManager,
            IEmailSender emailSender,
            SmtpProviderLinkService smtpLinkService,
            SystemSmtpService systemSmtp,
            TenantExportService exportService,
            AdminOverviewBuilder overview)
        {
            _tenantService = tenantService;
            _signInManager = signInManager;
            _emailSender = emailSender;
            _smtpLinkService = smtpLinkService;
            _systemSmtp = systemSmtp;
            _exportService = exportService;
            _overview = overview;
        }

        // Zentrale Einstellungsseite: listet alle Bereiche auf einen Blick.
        [HttpGet]
        public async Task<IActionResult> Index()
        {
            // The overview is built under the "Settings" key and rendered with the shared
            // AdminOverview view rather than an Index view.
            var vm = await _overview.BuildAsync("Settings", TenantId);
            return View("AdminOverview", vm);
        }

        [HttpGet]
        public async Task<IActionResult> Details()
        {
            var tenant = await _tenantService.GetByIdAsync(TenantId);
            if (tenant == null) return NotFound();
            // Details and RedisplaySettingsAsync are the only places that set the logo preview the
            // Details view reads.
            SetLogoPreview(tenant);
            return View(await ToViewModelAsync(tenant));
        }

        [HttpGet]
        public async Task<IActionResult> Smtp()
        {
            var tenant = await _tenantService.GetByIdAsync(TenantId);
            if (tenant == null) return NotFound();
            // The provider help links are loaded into ViewBag only for the SMTP page.
            ViewBag.SmtpHelpLinks = await _smtpLinkService.GetAllAsync();
            return View(await ToViewModelAsync(tenant));
        }

        // Export der eigenen Daten (Vereins-Scope) als Excel-Datei.
        [HttpGet]
        public IActionResult Export()
        {
            // Only shows the page; the file itself is produced by ExportData.
            return View();
        }

        [HttpGet]
        public async Task<IActionResult> Delete()
        {
            var tenant = await _tenantService.GetByIdAsync(TenantId);
            if (tenant == null) return NotFound();
            return View(await ToViewModelAsync(tenant));
        }

        private async Task<SettingsViewModel> ToViewModelAsync(Tenant tenant) => new SettingsViewModel
        {
            Name = tenant.Name,
            InfoEmail = tenant.InfoEmail,
            Currency = tenant.Currency,
            ShowLogoOnVisitor = tenant.ShowLogoOnVisitor,
            ShowLogoOnMenu = tenant.ShowLogoOnMenu,
            ShowLogoOnReceipt = tenant.ShowLogoOnReceipt,
            Smtp = await ToSmtpViewModelAsync(tenant)
        };

        /// <summary>
        /// The stored password is never copied into the model; only HasStoredPassword tells the
        /// view whether one exists. The system SMTP status is queried afresh on every call.
        /// </summary>
        private async Task<SmtpSettingsViewModel> ToSmtpViewModelAsync(Tenant tenant) => new SmtpSettingsViewModel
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

        // Stammdaten/Branding speichern (Name, Info-E-Mail, Währung, Logo).
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Details(SettingsViewModel model, IFormFile? logo, bool removeLogo)
        {
            // An empty upload counts as no upload and is not checked; the message's 5 MB matches
            // MaxUploadBytes.
            if (logo != null && logo.Length > 0 && !IsAcceptedImage(logo))
                ModelState.AddModelError(string.Empty, "Bitte ein Bild (JPG, PNG oder GIF) bis 5 MB hochladen.");
            // On validation errors nothing is saved and the submitted values are shown again.
            if (!ModelState.IsValid)
                return await RedisplaySettingsAsync(model);

            // The text settings are stored before the logo is handled, so a later logo failure
            // redisplays the form while these values are already saved.
            var result = await _tenantService.UpdateSettingsAsync(TenantId, model.Name, model.InfoEmail, model.Currency,
                model.ShowLogoOnVisitor, model.ShowLogoOnMenu, model.ShowLogoOnReceipt);
            if (!result.Succeeded)
            {
                foreach (var e in result.Errors) ModelState.AddModelError(string.Empty, e);
                return await RedisplaySettingsAsync(model);
            }

            // removeLogo takes precedence: if it is set together with an upload, the logo is
            // removed and the file is ignored.
            if (removeLogo)
            {
                await _tenantService.RemoveLogoAsync(TenantId);
            }
            else if (logo != null && logo.Length > 0)
            {
                // The upload is buffered in memory because UploadedImage.Prepare takes a byte
                // array.
                await using var inStream = new MemoryStream();
                await logo.CopyToAsync(inStream);
                try
                {
                    // Verkleinern + Re-Encoding.
                    var (data, contentType) = UploadedImage.Prepare(inStream.ToArray(), logo.ContentType, MaxLogoBytes, 256);
                    await _tenantService.SetLogoAsync(TenantId, data, contentType);
                }
                catch
                {
                    // Nicht dekodierbare Bilddatei -> sauber melden statt 500.
                    ModelState.AddModelError(string.Empty, "Das Logo konnte nicht verarbeitet werden. Bitte ein gültiges Bild verwenden.");
                    return await RedisplaySettingsAsync(model);
                }
            }

            // Post-redirect-get: TempData carries the message across the redirect to the GET
            // Details page.
            TempData["Success"] = "Einstellungen gespeichert.";
            return RedirectToAction(nameof(Details));
        }

        // SMTP-Einstellungen speichern.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Smtp(SmtpSettingsViewModel model)
        {
            // ModelState is not checked here; the outcome of UpdateSmtpAsync decides. The action
            // redirects back to the SMTP page whether or not it succeeded.
            var result = await _tenantService.UpdateSmtpAsync(TenantId, model.UseSystemSmtp, model.Host, model.Port, model.User,
                model.Password, model.FromEmail, model.FromName, model.UseSsl);
            this.Report(result, "E-Mail-Server-Einstellungen gespeichert.");
            return RedirectToAction(nameof(Smtp));
        }

        // Test-E-Mail mit den gespeicherten E-Mail-Server-Einstellungen senden.
        [HttpPost]
        [ValidateAntiForgeryToken]
        [EnableRateLimiting("mail")]
        public async Task<IActionResult> SendTestEmail(string recipient)
        {
            var tenant = await _tenantService.GetByIdAsync(TenantId);
            if (tenant == null) return NotFound();

            // In system-SMTP mode the platform service decides; otherwise the tenant's own
            // IsSmtpConfigured flag does.
            var smtpConfigured = tenant.UseSystemSmtp ? await _systemSmtp.IsConfiguredAsync() : tenant.IsSmtpConfigured;
            // Checks run in order (recipient address, then configuration, then sending), so
            // exactly one message is set per request.
            if (string.IsNullOrWhiteSpace(recipient) || !new EmailAddressAttribute().IsValid(recipient))
                TempData["Error"] = "Bitte eine gültige Ziel-E-Mail-Adresse eingeben.";
            else if (!smtpConfigured)
                TempData["Error"] = tenant.UseSystemSmtp
                    ? "Der System-SMTP der Plattform ist nicht konfiguriert. Bitte einen eigenen Server hinterlegen oder den Plattform-Administrator kontaktieren."
                    : "Bitte zuerst die E-Mail-Server-Einstellungen speichern (Host und Absender-Adresse sind erforderlich).";
            else
            {
                // Only the tenant name is HTML-encoded because it is inserted into the HTML body;
                // the recipient is trimmed before use.
                var mailResult = await _emailSender.SendWithResultAsync(
                    recipient.Trim(), "Test-E-Mail – " + tenant.Name,
                    "<p>Dies ist eine Test-E-Mail von <strong>" + System.Net.WebUtility.HtmlEncode(tenant.Name) + "</strong> (Bestell-Bar).</p>" +
                    "<p>Wenn Sie diese Nachricht erhalten, funktioniert der E-Mail-Server.</p>");
                // The third argument is the prefix placed before the error text when sending
                // fails.
                this.Report(mailResult, "Test-E-Mail an " + recipient.Trim() + " wurde versendet.",
                    "Test-E-Mail fehlgeschlagen: ");
            }
            return RedirectToAction(nameof(Smtp));
        }

        // Export der eigenen Daten (Vereins-Scope) als Excel-Datei.
        [HttpGet]
        public async Task<IActionResult> ExportData()
        {
            var tenant = await _tenantService.GetByIdAsync(TenantId);
            if (tenant == null) return NotFound();
            // The tenant is loaded for its name and to return 404 when it is missing.
            var bytes = await _exportService.ExportAllAsync();
            // Drops every character that is invalid in file names and turns spaces into hyphens.
            // For example, "FC Nord/Süd" splits into "FC Nord" and "Süd", joins to "FC NordSüd"
            // and becomes "FC-NordSüd". A name made only of invalid characters gives an empty
            // part.
            var safeName = string.Concat(tenant.Name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Replace(' ', '-');
            // DateTime.Now uses the server's local date.
            var fileName = $"Bestell-Bar-Export-{safeName}-{DateTime.Now:yyyy-MM-dd}.xlsx";
            return File(bytes,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
        }

        // Rendert die Settings-Detailseite mit (ungespeicherten) Formularwerten,
        // damit Fehler/Aktionsergebnisse sichtbar bleiben statt zur alten Ansicht zu springen.
        private async Task<IActionResult> RedisplaySettingsAsync(SettingsViewModel model)
        {
            // Reloads the tenant only for the logo preview while keeping the submitted model, so
            // user input survives; a null tenant simply gives no preview.
            var tenant = await _tenantService.GetByIdAsync(TenantId);
            SetLogoPreview(tenant);
            return View("Details", model);
        }

        // ViewData fuer die Logo-Vorschau.
        private void SetLogoPreview(Tenant? tenant)
        {
            // The LogoVersion query value changes the URL whenever the logo changes, so browsers
            // fetch the new image instead of a cached one; ":N" formats the Guids as 32 hex digits
            // without hyphens.
            ViewBag.LogoUrl = tenant != null && tenant.HasLogo
                ? Url.Content($"~/logo/{tenant.Id:N}?v={tenant.LogoVersion:N}")
                : null;
        }

        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes, checked against the raw upload.
        /// </summary>
        private const long MaxUploadBytes = 5 * 1024 * 1024; // 5 MB (upload guard)
        /// <summary>
        /// 50 × 1024 = 51,200 bytes, the cap passed to UploadedImage.Prepare for the processed
        /// logo.
        /// </summary>
        private const long MaxLogoBytes = 50 * 1024;         // nach Verkleinern (silent shrink)

        private static bool IsAcceptedImage(IFormFile file)
        {
            // The size is checked first; the type test looks only at the declared Content-Type,
            // and decoding happens later in UploadedImage.Prepare.
            if (file.Length > MaxUploadBytes) return false;
            var ct = file.ContentType ?? string.Empty;
            return ct == "image/jpeg" || ct == "image/jpg" || ct == "image/png" || ct == "image/gif";
        }

        // Vollstaendige Datenloeschung des eigenen Vereins (gesamter Scope).
        // Sicherungsabfrage: der eingegebene Vereinsname muss exakt uebereinstimmen.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteData(string confirmName)
        {
            var tenant = await _tenantService.GetByIdAsync(TenantId);
            if (tenant == null) return NotFound();

            // Exact, case-sensitive comparison after trimming the input: "verein" does not match
            // "Verein", and a missing confirmName never matches, so nothing is deleted.
            if (!string.Equals(confirmName?.Trim(), tenant.Name, StringComparison.Ordinal))
            {
                TempData["Error"] = "Der eingegebene Vereinsname stimmt nicht überein – es wurde nichts gelöscht.";
                return RedirectToAction(nameof(Delete));
            }

            // Deletion runs before the cookies are cleared and the user is signed out, so a
            // failure here throws before the session is touched.
            await _tenantService.DeleteTenantCompletelyAsync(TenantId);

            // Removes the acting-tenant cookies so later requests carry no reference to the
            // deleted tenant.
            Response.Cookies.Delete("acting_tenant");
            Response.Cookies.Delete("acting_tenant_name");
            await _signInManager.SignOutAsync();

            TempData["Info"] = "Der Verein und alle zugehörigen Daten wurden vollständig gelöscht.";
            // area = "" leaves the Admin area and goes to the root Home page.
            return RedirectToAction("Index", "Home", new { area = "" });
        }
    }
}
