/*
 * Drives the club admin's pages for categories, articles, payment methods, users, club settings
 * and the club's own data through a signed-in HTTP client, then checks the result in the returned
 * HTML and directly in the database. Each test seeds a fresh club through the shared TestApp
 * fixture, and some seed a second club. Database reads use IgnoreQueryFilters and filter by
 * TenantId themselves, so every assertion is scoped to one club. Form posts first take an
 * antiforgery token from a page URL; uploads go through PostMultipart, which adds that token to a
 * hand-built multipart body. The private helpers build PNG files in memory and plain multipart
 * forms, and reassign the grill station's categories inside the club's tenant.
 */
using System.Net;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using EvteZo.Bll.Services;
using EvteZo.Dal.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace EvteZo.Tests;

/// <summary>Club admin: master data (J25), users (J26), club settings (J27) and the club's data (J28).</summary>
public class AdminMasterdataTests(TestApp app) : IClassFixture<TestApp>
{
    [Fact]
    public async Task Categories_are_created_ordered_and_deleted_only_when_unused()
    {
        var club = await app.ClubAsync();
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);

        // The name is posted with blanks around it. The lookup below by the bare name "Dessert"
        // only finds the row if the name is stored trimmed.
        var created = await browser.Submit("/Admin/Categories/Create", "/Admin/Categories/Create",
            ("Name", " Dessert "), ("IsActive", "true"));
        Assert.Equal("/Admin/Categories", created.Location());
        var dessert = await app.Db(db => db.Categories.IgnoreQueryFilters().SingleAsync(c => c.TenantId == club.TenantId && c.Name == "Dessert"));
        // A new category is appended after the seeded club's two categories, so it gets SortOrder
        // 3.
        Assert.Equal(3, dessert.SortOrder);

        // One move up swaps Dessert with the category just before it. The order Getränke, Essen,
        // Dessert becomes Getränke, Dessert, Essen, and the two index comparisons check exactly
        // that.
        await browser.Submit("/Admin/Categories", $"/Admin/Categories/Move/{dessert.Id}?up=true");
        var html = await browser.Text("/Admin/Categories");
        Assert.True(html.IndexOf("Dessert", StringComparison.Ordinal) < html.IndexOf("Essen", StringComparison.Ordinal));
        Assert.True(html.IndexOf("Getränke", StringComparison.Ordinal) < html.IndexOf("Dessert", StringComparison.Ordinal));

        // Getränke has articles; Dessert, once on a station, is refused too.
        await browser.Submit("/Admin/Categories", $"/Admin/Categories/Delete/{club.DrinksId}");
        // A refused delete still returns to the list. The outcome is read as a message on the list
        // page after the post, not from the post response.
        Assert.Contains("enthält noch Artikel", await browser.Text("/Admin/Categories"));
        // Assigning both Food and Dessert to the grill station makes Dessert referenced, so its
        // delete is refused even though it holds no articles.
        await GrillCategories(club, club.FoodId, dessert.Id);
        await browser.Submit("/Admin/Categories", $"/Admin/Categories/Delete/{dessert.Id}");
        Assert.Contains("einer Station zugewiesen", await browser.Text("/Admin/Categories"));

        // Reassigning only Food frees Dessert. The delete then succeeds, and the club is back to
        // its two seeded categories.
        await GrillCategories(club, club.FoodId);
        await browser.Submit("/Admin/Categories", $"/Admin/Categories/Delete/{dessert.Id}");
        Assert.Contains("Kategorie gelöscht", await browser.Text("/Admin/Categories"));
        Assert.Equal(2, await app.Db(db => db.Categories.IgnoreQueryFilters().CountAsync(c => c.TenantId == club.TenantId)));
    }

    [Fact]
    public async Task Article_with_image_is_served_as_picture_and_thumbnail_and_kept_while_on_a_menu()
    {
        var club = await app.ClubAsync();
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);

        var form = new MultipartFormDataContent
        {
            { new StringContent(club.DrinksId.ToString()), "CategoryId" },
            { new StringContent("Apfelschorle"), "Name" },
            { new StringContent("3 dl"), "Description" },
            { new StringContent("true"), "IsActive" },
            { new StringContent("true"), "AdultsOnly" },
        };
        // This uploads a 400×300 PNG in the "image" part. The full picture is later served
        // unchanged at 400 px wide, while the thumbnail comes back 160 px wide.
        var file = new ByteArrayContent(Png(400, 300));
        file.Headers.ContentType = new("image/png");
        form.Add(file, "image", "apfel.png");
        var created = await browser.PostMultipart("/Admin/Articles/Create", "/Admin/Articles/Create", form);
        Assert.Equal("/Admin/Articles", created.Location());

        var article = await app.Db(db => db.Articles.IgnoreQueryFilters().SingleAsync(a => a.TenantId == club.TenantId && a.Name == "Apfelschorle"));
        Assert.True(article.HasImage);
        var index = await browser.Text("/Admin/Articles");
        // Image URLs carry ImageVersion in format N (32 hex digits, no hyphens) as v. The
        // thumbnail is asked for with s=thumb, and the assertion pins that exact URL form.
        Assert.Contains($"/img/{article.Id}?v={article.ImageVersion:N}&s=thumb", index);
        // AdultsOnly is the only flag besides IsActive that the form sets, and the index shows
        // this article with the js-mark span right after its name.
        Assert.Contains("Apfelschorle <span class=\"js-mark\">*JS*</span>", index);

        // Images are fetched with a fresh client that is not signed in, so /img answers without a
        // session. An unknown article id gives 404.
        var full = await app.Browser().GetAsync($"/img/{article.Id}?v={article.ImageVersion:N}");
        Assert.Equal("image/png", full.Content.Headers.ContentType?.MediaType);
        using (var bitmap = SKBitmap.Decode(await full.Content.ReadAsByteArrayAsync()))
            Assert.Equal(400, bitmap.Width);
        var thumb = await app.Browser().GetAsync($"/img/{article.Id}?v={article.ImageVersion:N}&s=thumb");
        using (var bitmap = SKBitmap.Decode(await thumb.Content.ReadAsByteArrayAsync()))
            Assert.Equal(160, bitmap.Width);
        Assert.Equal(HttpStatusCode.NotFound, (await app.Browser().GetAsync($"/img/{Guid.NewGuid()}")).StatusCode);

        // Edit page shows the image; an upload that is no image re-shows the form.
        Assert.Contains("RemoveImage", await browser.Text($"/Admin/Articles/Edit/{article.Id}"));
        var bad = new MultipartFormDataContent
        {
            { new StringContent(club.DrinksId.ToString()), "CategoryId" },
            { new StringContent("Apfelschorle"), "Name" },
        };
        // These bytes claim to be image/png but are plain text. The edit is rejected with status
        // 200 and the form is shown again. HtmlDecode undoes the HTML encoding of the message
        // text.
        bad.Add(new ByteArrayContent("kein Bild"u8.ToArray()) { Headers = { ContentType = new("image/png") } }, "image", "x.png");
        var rejected = await browser.PostMultipart($"/Admin/Articles/Edit/{article.Id}", $"/Admin/Articles/Edit/{article.Id}", bad);
        Assert.Equal(HttpStatusCode.OK, rejected.StatusCode);
        Assert.Contains("nicht als Bild verarbeitet", WebUtility.HtmlDecode(await rejected.Content.ReadAsStringAsync()));

        // BeerId is an EventArticle id, so the underlying article id is read from it. That article
        // sits on the seeded event's menu, so its delete is refused.
        var beer = await app.Db(db => db.EventArticles.IgnoreQueryFilters().Where(ea => ea.Id == club.BeerId).Select(ea => ea.ArticleId).SingleAsync());
        await browser.Submit("/Admin/Articles", $"/Admin/Articles/Delete/{beer}");
        Assert.Contains("Menükarten zugeordnet", await browser.Text("/Admin/Articles"));
        // The new article is on no menu, so it is deleted, and its ArticleImages row is removed
        // with it.
        await browser.Submit("/Admin/Articles", $"/Admin/Articles/Delete/{article.Id}");
        Assert.Contains("Artikel gelöscht", await browser.Text("/Admin/Articles"));
        Assert.False(await app.Db(db => db.ArticleImages.IgnoreQueryFilters().AnyAsync(i => i.ArticleId == article.Id)));
    }

    [Fact]
    public async Task Payment_methods_are_created_moved_and_kept_while_chosen_for_an_event()
    {
        var club = await app.ClubAsync();
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);

        // Karte is appended after the two seeded methods. One move up places it between Bar and
        // the method at club.TwintId, which the sorted name list confirms.
        Assert.Equal("/Admin/PaymentMethods", (await browser.Submit("/Admin/PaymentMethods/Create", "/Admin/PaymentMethods/Create",
            ("Name", "Karte"), ("IsActive", "true"))).Location());
        var card = await app.Db(db => db.PaymentMethods.IgnoreQueryFilters().SingleAsync(p => p.TenantId == club.TenantId && p.Name == "Karte"));
        await browser.Submit("/Admin/PaymentMethods", $"/Admin/PaymentMethods/Move/{card.Id}?up=true");
        var order = await app.Db(db => db.PaymentMethods.IgnoreQueryFilters().Where(p => p.TenantId == club.TenantId)
            .OrderBy(p => p.SortOrder).Select(p => p.Name).ToListAsync());
        Assert.Equal(["Bar", "Karte", "TWINT"], order);

        // The cash method is chosen for the seeded event, so its delete is refused. Karte is used
        // by no event and is removed, which leaves the two seeded methods.
        await browser.Submit("/Admin/PaymentMethods", $"/Admin/PaymentMethods/Delete/{club.CashId}");
        Assert.Contains("noch einem oder mehreren Anlässen zugeordnet", await browser.Text("/Admin/PaymentMethods"));
        await browser.Submit("/Admin/PaymentMethods", $"/Admin/PaymentMethods/Delete/{card.Id}");
        Assert.Contains("Zahlungsmittel gelöscht", await browser.Text("/Admin/PaymentMethods"));
        Assert.Equal(2, await app.Db(db => db.PaymentMethods.IgnoreQueryFilters().CountAsync(p => p.TenantId == club.TenantId)));
    }

    [Fact]
    public async Task Users_are_managed_within_the_club_only()
    {
        var club = await app.ClubAsync();
        var other = await app.ClubAsync();
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);

        // The random part keeps this address from clashing with any other user.
        var email = $"helfer-{Guid.NewGuid():N}@test.local";
        Assert.Equal("/Admin/Users", (await browser.Submit("/Admin/Users/Create", "/Admin/Users/Create",
            ("DisplayName", "Helfer"), ("Email", email), ("Password", "Helfer#2026"))).Location());
        // The new user is read without a tenant filter and must carry the admin's TenantId.
        var helper = await app.Db(db => db.Users.SingleAsync(u => u.Email == email));
        Assert.Equal(club.TenantId, helper.TenantId);
        (await app.SignedIn(email, "Helfer#2026")).Dispose();

        // An e-mail already in use is refused on the form.
        var duplicate = await browser.Submit("/Admin/Users/Create", "/Admin/Users/Create",
            ("DisplayName", "Doppelt"), ("Email", other.AdminEmail), ("Password", "Helfer#2026"));
        // The other club's admin address is refused. E-mails are therefore unique across clubs,
        // not only within one club.
        Assert.Contains("existiert bereits", await duplicate.Content.ReadAsStringAsync());

        // The form token comes from the edit page that carries the id, but the post goes to
        // /Admin/Users/Edit with the id sent as a form field.
        Assert.Equal("/Admin/Users", (await browser.Submit($"/Admin/Users/Edit/{helper.Id}", "/Admin/Users/Edit",
            ("Id", helper.Id.ToString()), ("DisplayName", "Helferin"), ("Email", email))).Location());

        // Two-factor is switched on through UserManager in a scope with no tenant. Only a user
        // with it enabled gets the reset link on the index.
        await app.InTenant(null, async s =>
        {
            var users = s.GetRequiredService<UserManager<ApplicationUser>>();
            return await users.SetTwoFactorEnabledAsync((await users.FindByEmailAsync(email))!, true);
        });
        var index = await browser.Text("/Admin/Users");
        Assert.Contains("Helferin", index);
        Assert.Contains($"/Admin/Users/ResetTwoFactor/{helper.Id}", index);
        Assert.DoesNotContain(other.AdminEmail, index);
        // The reset post must clear TwoFactorEnabled in the database.
        await browser.Submit("/Admin/Users", $"/Admin/Users/ResetTwoFactor/{helper.Id}");
        Assert.False(await app.Db(db => db.Users.Where(u => u.Id == helper.Id).Select(u => u.TwoFactorEnabled).SingleAsync()));

        // The other club's admin is out of reach.
        var otherAdmin = await app.Db(db => db.Users.SingleAsync(u => u.Email == other.AdminEmail));
        // A user of another club is treated as not found: Edit gives 404, Delete shows the
        // not-found message, and that user's row stays.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync($"/Admin/Users/Edit/{otherAdmin.Id}")).StatusCode);
        await browser.Submit("/Admin/Users", $"/Admin/Users/Delete/{otherAdmin.Id}");
        Assert.Contains("Benutzer nicht gefunden", await browser.Text("/Admin/Users"));
        Assert.True(await app.Db(db => db.Users.AnyAsync(u => u.Id == otherAdmin.Id)));

        // A user of the admin's own club is deleted for real.
        await browser.Submit("/Admin/Users", $"/Admin/Users/Delete/{helper.Id}");
        Assert.False(await app.Db(db => db.Users.AnyAsync(u => u.Id == helper.Id)));
    }

    [Fact]
    public async Task Settings_and_logo_are_saved_and_the_logo_is_served()
    {
        var club = await app.ClubAsync();
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);

        // Currency is posted in lower case and must be stored as EUR. The logo flags are posted
        // true, false, true, so a swapped column would fail the tuple comparison.
        var form = Fields(("Name", club.Name + " neu"), ("InfoEmail", "info@verein.test"), ("Currency", "eur"),
            ("ShowLogoOnVisitor", "true"), ("ShowLogoOnMenu", "false"), ("ShowLogoOnReceipt", "true"));
        var file = new ByteArrayContent(Png(600, 200));
        file.Headers.ContentType = new("image/png");
        form.Add(file, "logo", "logo.png");
        Assert.Equal("/Admin/Settings/Details", (await browser.PostMultipart("/Admin/Settings/Details", "/Admin/Settings/Details", form)).Location());

        var tenant = await app.Db(db => db.Tenants.SingleAsync(t => t.Id == club.TenantId));
        Assert.Equal((club.Name + " neu", "EUR", true, false, true, true),
            (tenant.Name, tenant.Currency, tenant.ShowLogoOnVisitor, tenant.ShowLogoOnMenu, tenant.ShowLogoOnReceipt, tenant.HasLogo));
        // The logo URL is built from the tenant id and LogoVersion, both in format N. The 600×200
        // upload is served at 256×85: the width is scaled to 256 and the height by the same
        // factor, 200 × 256 / 600 ≈ 85.3.
        var logoUrl = $"/logo/{club.TenantId:N}?v={tenant.LogoVersion:N}";
        Assert.Contains(logoUrl, await browser.Text("/Admin/Settings/Details"));
        var logo = await app.Browser().GetAsync(logoUrl);
        using (var bitmap = SKBitmap.Decode(await logo.Content.ReadAsByteArrayAsync()))
            Assert.Equal((256, 85), (bitmap.Width, bitmap.Height));

        // A missing name re-shows the form and saves nothing; removeLogo drops the logo.
        var invalid = await browser.PostMultipart("/Admin/Settings/Details", "/Admin/Settings/Details",
            Fields(("Name", ""), ("InfoEmail", "info@verein.test"), ("Currency", "CHF"), ("removeLogo", "true")));
        // The empty name fails validation, so removeLogo in the same post is not applied and
        // HasLogo stays true.
        Assert.Contains("Bitte einen Vereinsnamen angeben", WebUtility.HtmlDecode(await invalid.Content.ReadAsStringAsync()));
        Assert.True(await app.Db(db => db.Tenants.Where(t => t.Id == club.TenantId).Select(t => t.HasLogo).SingleAsync()));
        // A valid post with removeLogo drops the logo. /logo for this tenant then answers 404 even
        // without a version.
        await browser.PostMultipart("/Admin/Settings/Details", "/Admin/Settings/Details",
            Fields(("Name", club.Name), ("InfoEmail", "info@verein.test"), ("Currency", "CHF"), ("removeLogo", "true")));
        Assert.Equal(HttpStatusCode.NotFound, (await app.Browser().GetAsync($"/logo/{club.TenantId:N}")).StatusCode);
    }

    [Fact]
    public async Task Own_smtp_server_keeps_its_encrypted_password_and_sends_the_test_mail()
    {
        // A local SMTP server receives the mail and is disposed at the end of the test.
        using var server = await app.SystemSmtpAsync();
        // The club name contains an ampersand plus a random suffix. The test mail body must show
        // it HTML-encoded as &amp;.
        var club = await app.ClubAsync("Musik & Co " + Guid.NewGuid().ToString("N")[..8]);
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);
        var page = await browser.Text("/Admin/Settings/Smtp");
        Assert.Contains("name=\"Host\"", page);
        Assert.Contains("name=\"UseSystemSmtp\"", page);

        (string, string)[] smtp = [("UseSystemSmtp", "false"), ("Host", "127.0.0.1"), ("Port", server.Configuration.Port.ToString()),
            ("User", ""), ("FromEmail", "verein@test.local"), ("FromName", "Verein"), ("UseSsl", "false")];
        // Port comes from the running test server. The password is added separately so that the
        // same fields can be posted again with an empty password.
        await browser.Submit("/Admin/Settings/Smtp", "/Admin/Settings/Smtp", [.. smtp, ("Password", "Geheim-123")]);
        // The stored value must be non-empty and must not contain the plain password.
        var stored = await app.Db(db => db.Tenants.Where(t => t.Id == club.TenantId).Select(t => t.SmtpPassword).SingleAsync());
        Assert.False(string.IsNullOrEmpty(stored));
        Assert.DoesNotContain("Geheim-123", stored);
        Assert.Contains("Passwort ist gespeichert", await browser.Text("/Admin/Settings/Smtp"));

        // An empty password field keeps the stored value unchanged instead of clearing it.
        await browser.Submit("/Admin/Settings/Smtp", "/Admin/Settings/Smtp", [.. smtp, ("Password", "")]);
        var tenant = await app.Db(db => db.Tenants.SingleAsync(t => t.Id == club.TenantId));
        Assert.Equal(stored, tenant.SmtpPassword);
        Assert.False(tenant.UseSystemSmtp);
        Assert.False(tenant.SmtpUseSsl);
        // Unprotect with the stored salt must give back the posted password, so the value is
        // stored reversibly and not as a hash.
        Assert.Equal("Geheim-123", await app.InTenant(null, s => Task.FromResult(
            s.GetRequiredService<EvteZo.Bll.Security.ISmtpSecretProtector>().Unprotect(tenant.SmtpPassword, tenant.SmtpPasswordSalt))));

        // An invalid recipient is refused with a message. Assert.Single below shows that only the
        // second, valid attempt sent a mail.
        await browser.Submit("/Admin/Settings/Smtp", "/Admin/Settings/SendTestEmail", ("recipient", "kein-mail"));
        Assert.Contains("gültige Ziel-E-Mail-Adresse", await browser.Text("/Admin/Settings/Smtp"));
        await browser.Submit("/Admin/Settings/Smtp", "/Admin/Settings/SendTestEmail", ("recipient", "pruefer@test.local"));
        Assert.Contains("Test-E-Mail an pruefer@test.local wurde versendet", await browser.Text("/Admin/Settings/Smtp"));
        var mail = Assert.Single(await server.Mails());
        // The sender is the FromEmail saved in this club's SMTP settings.
        Assert.Equal("verein@test.local", mail.FromAddress.Address);
        Assert.Contains("<strong>Musik &amp; Co ", mail.MessageParts[0].BodyData);
    }

    [Fact]
    public async Task Export_holds_the_club_rows_and_delete_removes_only_the_named_club()
    {
        var club = await app.ClubAsync();
        var other = await app.ClubAsync();
        // Each club gets one extra category, created directly through CatalogService in its own
        // tenant. This shows that the export carries only the admin's club.
        await app.InTenant(club.TenantId, s => s.GetRequiredService<CatalogService>().CreateCategoryAsync("Nur-Hier", true));
        await app.InTenant(other.TenantId, s => s.GetRequiredService<CatalogService>().CreateCategoryAsync("Nur-Dort", true));
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);

        Assert.Contains("/Admin/Settings/ExportData", await browser.Text("/Admin/Settings/Export"));
        var export = await browser.GetAsync("/Admin/Settings/ExportData");
        // The export is an xlsx file. Sheet Kategorien holds category names in column 1, and sheet
        // Benutzer holds e-mails in column 2 under a header row; this club has only its admin.
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", export.Content.Headers.ContentType?.MediaType);
        using (var workbook = new XLWorkbook(await export.Content.ReadAsStreamAsync()))
        {
            var categories = workbook.Worksheet("Kategorien").RowsUsed().Select(r => r.Cell(1).GetString()).ToList();
            Assert.Contains("Nur-Hier", categories);
            Assert.DoesNotContain("Nur-Dort", categories);
            var users = workbook.Worksheet("Benutzer").RowsUsed().Select(r => r.Cell(2).GetString()).ToList();
            Assert.Equal(["E-Mail", club.AdminEmail], users);
        }

        // The confirm name must match exactly, including case. The upper-case name redirects back
        // with a nothing-deleted message, and the tenant row remains.
        var wrong = await browser.Submit("/Admin/Settings/Delete", "/Admin/Settings/DeleteData", ("confirmName", club.Name.ToUpperInvariant()));
        Assert.Equal("/Admin/Settings/Delete", wrong.Location());
        Assert.Contains("nichts gelöscht", await browser.Text("/Admin/Settings/Delete"));
        Assert.True(await app.Db(db => db.Tenants.AnyAsync(t => t.Id == club.TenantId)));

        // With the exact name the club is deleted and the admin is sent to /.
        var deleted = await browser.Submit("/Admin/Settings/Delete", "/Admin/Settings/DeleteData", ("confirmName", club.Name));
        Assert.Equal("/", deleted.Location());
        // Rows of both clubs are summed over several tables. The deleted club must have none,
        // while the other keeps 3 categories (two seeded plus Nur-Dort), 2 articles, 1 event and 1
        // user, which makes 7.
        var (clubRows, otherRows) = await app.Db(async db => (
            await db.Categories.IgnoreQueryFilters().CountAsync(c => c.TenantId == club.TenantId)
            + await db.Orders.IgnoreQueryFilters().CountAsync(o => o.TenantId == club.TenantId)
            + await db.Events.IgnoreQueryFilters().CountAsync(e => e.TenantId == club.TenantId)
            + await db.Users.CountAsync(u => u.TenantId == club.TenantId)
            + await db.Tenants.CountAsync(t => t.Id == club.TenantId),
            await db.Categories.IgnoreQueryFilters().CountAsync(c => c.TenantId == other.TenantId)
            + await db.Articles.IgnoreQueryFilters().CountAsync(a => a.TenantId == other.TenantId)
            + await db.Events.IgnoreQueryFilters().CountAsync(e => e.TenantId == other.TenantId)
            + await db.Users.CountAsync(u => u.TenantId == other.TenantId)));
        Assert.Equal(0, clubRows);
        Assert.Equal(3 + 2 + 1 + 1, otherRows);
        // The deleted admin's client no longer reaches admin pages and is redirected.
        Assert.Equal(HttpStatusCode.Redirect, (await browser.GetAsync("/Admin/Settings/Details")).StatusCode);
    }

    /// <summary>
    /// Replaces the grill station's category set with the given ids inside the club's tenant. The
    /// true is returned only because InTenant hands back a result.
    /// </summary>
    private Task<bool> GrillCategories(Club club, params Guid[] categoryIds) => app.InTenant(club.TenantId, async s =>
    {
        await s.GetRequiredService<EventService>().UpdateStationCategoriesAsync(club.GrillStationId, "Grill", categoryIds);
        return true;
    });

    /// <summary>
    /// Builds an in-memory PNG of the given size, filled with one colour, for uploads that must
    /// decode as real images.
    /// </summary>
    private static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.OrangeRed);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Builds a multipart form of plain string fields, so settings can be posted as multipart and a
    /// file part can be added afterwards.
    /// </summary>
    private static MultipartFormDataContent Fields(params (string Name, string Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields)
            form.Add(new StringContent(value), name);
        return form;
    }
}

/// <summary>
/// PostMultipart reads the page's antiforgery token and adds it under __RequestVerificationToken,
/// the form field ASP.NET Core antiforgery checks, because a hand-built multipart body has no
/// hidden token field.
/// </summary>
internal static class MultipartBrowser
{
    /// <summary>Posts a multipart form (file upload) with the antiforgery token of <paramref name="pageUrl"/>.</summary>
    public static async Task<HttpResponseMessage> PostMultipart(this HttpClient browser, string pageUrl, string action, MultipartFormDataContent form)
    {
        form.Add(new StringContent(await browser.FormToken(pageUrl)), "__RequestVerificationToken");
        return await browser.PostAsync(action, form);
    }
}
