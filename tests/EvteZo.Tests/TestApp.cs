using System.Net;
using System.Text.RegularExpressions;
using EvteZo.Dal;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace EvteZo.Tests;

/// <summary>
/// The program on its own PostgreSQL database (a fresh one per fixture), started the way
/// Program.cs starts it. EVTEZO_TEST_PG names the server; the default is this machine's.
/// </summary>
public class TestApp : WebApplicationFactory<Program>
{
    public const string AdminEmail = "plattform@test.local";
    public const string AdminPassword = "Plattform#2026";

    private static readonly string PgServer = Environment.GetEnvironmentVariable("EVTEZO_TEST_PG")
        ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres";

    private readonly string _database = "evtezo_test_" + Guid.NewGuid().ToString("N");

    public string ConnectionString => $"{PgServer};Database={_database}";

    /// <summary>Extra settings a test class needs before the host starts.</summary>
    protected virtual IEnumerable<(string Key, string Value)> Settings() => [];

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", ConnectionString);
        builder.UseSetting("PlatformAdmin:Email", AdminEmail);
        builder.UseSetting("PlatformAdmin:Password", AdminPassword);
        builder.UseSetting("RateLimits:Enabled", "false");
        builder.UseSetting("Installation:Label", _database);
        builder.UseSetting("DataProtection:KeyPath", Path.Combine(Path.GetTempPath(), "evtezo-test-keys"));
        foreach (var (key, value) in Settings())
            builder.UseSetting(key, value);
    }

    /// <summary>A browser: keeps cookies, does not follow redirects.</summary>
    public HttpClient Browser() =>
        CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });

    /// <summary>A browser signed in with the given account.</summary>
    public async Task<HttpClient> SignedIn(string email, string password)
    {
        var browser = Browser();
        var response = await browser.Submit("/Account/Login", "/Account/Login", ("Email", email), ("Password", password));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return browser;
    }

    /// <summary>Runs program code in a scope that acts for the given club, as a request would.</summary>
    public async Task<T> InTenant<T>(Guid? tenantId, Func<IServiceProvider, Task<T>> work)
    {
        await using var scope = Services.CreateAsyncScope();
        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        if (tenantId is { } id)
            context.Items["CurrentTenantId"] = id;
        accessor.HttpContext = context;
        try
        {
            return await work(scope.ServiceProvider);
        }
        finally
        {
            accessor.HttpContext = null;
        }
    }

    /// <summary>Reads the database past the tenant filters.</summary>
    public Task<T> Db<T>(Func<ApplicationDbContext, Task<T>> query) =>
        InTenant(null, services => query(services.GetRequiredService<ApplicationDbContext>()));

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection($"{PgServer};Database=postgres");
        await connection.OpenAsync();
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)", connection);
        await drop.ExecuteNonQueryAsync();
    }
}

public static class BrowserExtensions
{
    private static readonly Regex Token = new("name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");

    /// <summary>GETs a page and expects it to be served.</summary>
    public static async Task<string> Page(this HttpClient browser, string url)
    {
        var response = await browser.GetAsync(url);
        var html = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{url}: {(int)response.StatusCode} {html}");
        return html;
    }

    /// <summary>Posts a form of <paramref name="pageUrl"/> to <paramref name="action"/>, with the page's antiforgery token.</summary>
    public static async Task<HttpResponseMessage> Submit(this HttpClient browser, string pageUrl, string action,
        params (string Name, string Value)[] fields)
    {
        var values = fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value))
            .Append(new("__RequestVerificationToken", await browser.FormToken(pageUrl)));
        return await browser.PostAsync(action, new FormUrlEncodedContent(values));
    }

    /// <summary>The antiforgery token of the form on <paramref name="pageUrl"/>.</summary>
    public static async Task<string> FormToken(this HttpClient browser, string pageUrl)
    {
        var token = Token.Match(await browser.Page(pageUrl));
        Assert.True(token.Success, $"{pageUrl} has no form token");
        return WebUtility.HtmlDecode(token.Groups[1].Value);
    }

    /// <summary>A page's HTML with entities decoded (the views encode umlauts).</summary>
    public static async Task<string> Text(this HttpClient browser, string url) => WebUtility.HtmlDecode(await browser.Page(url));

    public static string Location(this HttpResponseMessage response) =>
        response.Headers.Location?.OriginalString ?? string.Empty;
}
