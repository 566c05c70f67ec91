/*
 * Starts the web app. It refuses to run twice for the same installation label, then registers
 * options, Identity, data protection, services and rate limits. Before serving requests it creates
 * the database schema, the roles and the first platform admin. The middleware order matters:
 * routing comes before authentication and authorization, and the rate limiter follows them so it
 * can see endpoint policies.
 */
using System.Threading.RateLimiting;
using EvteZo.Bll;
using EvteZo.Bll.Security;
using EvteZo.Bll.Services;
using EvteZo.Common.Constants;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using EvteZo.Web.Hubs;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(
    typeof(AspNetCoreGeneratedDocument.Views_DeliveryAccess_TableOrders), "mvc.1.0.view", "/Views/DeliveryAccess/TableOrders.cshtml")]

// DateTime values are stored as the code makes them (UTC and local alike), as on SQL Server.
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;

var installation = config["Installation:Label"];
// A blank or missing label counts as "default", and the process exits with code 1 if that label
// already runs.
if (!SingleInstanceCheck.IsOnlyInstance(string.IsNullOrWhiteSpace(installation) ? "default" : installation.Trim()))
{
    Console.Error.WriteLine("Bestell-Bar läuft bereits für diese Installation.");
    return 1;
}

builder.Services.Configure<QrOptions>(config.GetSection(QrOptions.SectionName));
builder.Services.Configure<RateLimitOptions>(config.GetSection(RateLimitOptions.SectionName));
builder.Services.Configure<KeyRingOptions>(config.GetSection(KeyRingOptions.SectionName));
builder.Services.Configure<HostingOptions>(config.GetSection(HostingOptions.SectionName));

builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();
builder.Services.AddScoped<ITenantProvider, HttpContextTenantProvider>();
// One context per request, which matches the scoped ITenantProvider that its query filters read.
builder.Services.AddDbContext<ApplicationDbContext>(o => o.UseNpgsql(config.GetConnectionString("Default")));

builder.Services.AddIdentity<ApplicationUser, ApplicationRole>(o =>
    {
        // Unique e-mail is what the services rely on when they look accounts up with
        // FindByEmailAsync.
        o.User.RequireUniqueEmail = true;
        o.Password.RequiredLength = 8;
        o.Lockout.AllowedForNewUsers = true;
        // Accounts with an unconfirmed e-mail cannot sign in, which is why seeded and
        // admin-created users are marked confirmed.
        o.SignIn.RequireConfirmedEmail = true;
    })
    .AddEntityFrameworkStores<ApplicationDbContext>()
    .AddDefaultTokenProviders()
    .AddClaimsPrincipalFactory<AppClaimsPrincipalFactory>();
builder.Services.ConfigureApplicationCookie(o =>
{
    o.LoginPath = "/Account/Login";
    o.LogoutPath = "/Account/Logout";
    o.AccessDeniedPath = "/Account/AccessDenied";
});

// Keys are kept in a directory and under a fixed application name, so cookies and other protected
// data stay readable after a restart.
var keyRing = config.GetSection(KeyRingOptions.SectionName).Get<KeyRingOptions>() ?? new KeyRingOptions();
var dataProtection = builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(keyRing.ResolvedKeyPath))
    .SetApplicationName(keyRing.ResolvedApplicationName);
// DPAPI key protection is only added on Windows and only when it is switched on.
if (OperatingSystem.IsWindows() && keyRing.ProtectKeysWithDpapi)
    dataProtection.ProtectKeysWithDpapi();

builder.Services.AddControllersWithViews();
builder.Services.AddSignalR();

builder.Services.AddScoped<TenantSnapshotProvider>();
builder.Services.AddScoped<TenantBrandingProvider>();
builder.Services.AddScoped<CurrencyProvider>();
builder.Services.AddScoped<QrCodeService>();
builder.Services.AddScoped<EventService>();
builder.Services.AddScoped<CatalogService>();
builder.Services.AddScoped<PaymentMethodService>();
builder.Services.AddScoped<OrderService>();
builder.Services.AddScoped<BoardService>();
builder.Services.AddScoped<ReceiptService>();
builder.Services.AddScoped<ReportingService>();
builder.Services.AddScoped<TenantService>();
builder.Services.AddScoped<UserService>();
builder.Services.AddScoped<TenantExportService>();
builder.Services.AddScoped<SystemSmtpProvider>();
builder.Services.AddScoped<SystemSmtpService>();
builder.Services.AddScoped<SmtpProviderLinkService>();
builder.Services.AddScoped<MaintenanceCalendarService>();
builder.Services.AddScoped<PlatformStatisticsService>();
builder.Services.AddScoped<FeatureUsageService>();
builder.Services.AddScoped<AdminOverviewBuilder>();
builder.Services.AddScoped<IEmailSender, SmtpEmailSender>();
builder.Services.AddScoped<IOrderNotifier, SignalROrderNotifier>();
builder.Services.AddScoped<ISmtpSecretProtector, DataProtectionSmtpSecretProtector>();

// The policies exist even with limits switched off, so every endpoint naming one still resolves.
var limits = config.GetSection(RateLimitOptions.SectionName).Get<RateLimitOptions>() ?? new RateLimitOptions();
// When limits are off, each policy gets a default-constructed window instead of the configured
// one.
RateLimitWindow Window(RateLimitWindow window) => limits.Enabled ? window : new RateLimitWindow();
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    RateLimitPolicies.AddWindow(o, RateLimitOptions.LoginPolicy, Window(limits.Login), RateLimitPolicies.ClientAddress);
    RateLimitPolicies.AddWindow(o, RateLimitOptions.MailPolicy, Window(limits.Mail), RateLimitPolicies.ClientAddress);
    RateLimitPolicies.AddWindow(o, RateLimitOptions.RegistrationPolicy, Window(limits.Registration), RateLimitPolicies.ClientAddress);
    RateLimitPolicies.AddWindow(o, RateLimitOptions.ReceiptPolicy, Window(limits.Receipt), RateLimitPolicies.ReceiptOrder);
    // Runs for every request, in addition to any named policy, and partitions them as
    // AnonymousMailTotal decides.
    o.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(
        context => RateLimitPolicies.AnonymousMailTotal(context, Window(limits.AnonymousMailTotal)));
});

var hosting = config.GetSection(HostingOptions.SectionName).Get<HostingOptions>() ?? new HostingOptions();
// The redirect service is only registered when redirection is on, the same condition that adds the
// middleware below.
if (hosting.RedirectsToHttps)
    builder.Services.AddHttpsRedirection(o => o.HttpsPort = hosting.HttpsRedirectPort);

var app = builder.Build();

await using (var scope = app.Services.CreateAsyncScope())
{
    var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
    // Creates the schema when the database is missing; an existing database is left as it is.
    await db.Database.EnsureCreatedAsync();

    var roles = scope.ServiceProvider.GetRequiredService<RoleManager<ApplicationRole>>();
    // Only missing roles are created, so starting again adds nothing twice.
    foreach (var role in Roles.All)
    {
        if (!await roles.RoleExistsAsync(role))
            await roles.CreateAsync(new ApplicationRole(role));
    }

    // The first platform admin comes from the settings; without them none is created.
    var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
    var adminEmail = config["PlatformAdmin:Email"];
    var adminPassword = config["PlatformAdmin:Password"];
    // Runs only while no SuperAdmin exists and both settings are present, so an existing admin is
    // never replaced.
    if ((await users.GetUsersInRoleAsync(Roles.SuperAdmin)).Count == 0
        && !string.IsNullOrWhiteSpace(adminEmail) && !string.IsNullOrWhiteSpace(adminPassword))
    {
        var admin = new ApplicationUser
        {
            UserName = adminEmail,
            Email = adminEmail,
            EmailConfirmed = true,
            DisplayName = "Plattform-Admin",
        };
        var created = await users.CreateAsync(admin, adminPassword);
        // A failed creation, for example a password under 8 characters, stops startup with all
        // Identity errors.
        if (!created.Succeeded)
            throw new InvalidOperationException("Platform admin not created: "
                + string.Join(" ", created.Errors.Select(e => e.Description)));
        await users.AddToRoleAsync(admin, Roles.SuperAdmin);
    }
}

if (hosting.RedirectsToHttps)
    app.UseHttpsRedirection();

app.UseStaticFiles();
app.UseRouting();
// Authentication and authorization come after UseRouting so they can read the selected endpoint's
// metadata.
app.UseAuthentication();
app.UseAuthorization();
// Comes after routing so policies named on endpoints can apply.
app.UseRateLimiter();

// Area routes are listed first so that URLs starting with an existing area go to that area.
app.MapControllerRoute("areas", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.MapHub<OrderHub>("/hubs/orders");

app.Run();
// Returned after Run ends, while 1 means another instance was running.
return 0;

/// <summary>Entry point type, for the tests' web host.</summary>
public partial class Program;
