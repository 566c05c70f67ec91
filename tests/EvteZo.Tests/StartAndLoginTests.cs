/*
 * Exercises the running app through the shared TestApp fixture, so every test in the class reuses
 * one app and one database. The first test checks that the start page links to the login, that the
 * stored role names match Roles.All exactly, and that the platform admin account exists with
 * SuperAdmin. The other two post the login form with a wrong and with the right password and
 * follow the redirects, ending with a logout that must cut off access again.
 */
using System.Net;
using EvteZo.Common.Constants;
using EvteZo.Dal.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EvteZo.Tests;

public class StartAndLoginTests(TestApp app) : IClassFixture<TestApp>
{
    [Fact]
    public async Task Start_serves_the_start_page_with_schema_roles_and_platform_admin()
    {
        var html = await app.Browser().Page("/");
        Assert.Contains("/Account/Login", html);

        var roles = await app.Db(db => db.Roles.Select(r => r.Name).ToListAsync());
        // Both sides are sorted, so row order does not matter, but a missing, extra or duplicate
        // role fails the test.
        Assert.Equal(Roles.All.Order(), roles.Order());
        // Resolved with a null tenant, the same scope the role check below uses.
        var admin = await app.InTenant(null, s => s.GetRequiredService<UserManager<ApplicationUser>>().FindByEmailAsync(TestApp.AdminEmail));
        Assert.NotNull(admin);
        Assert.True(await app.InTenant(null, s => s.GetRequiredService<UserManager<ApplicationUser>>().IsInRoleAsync(admin!, Roles.SuperAdmin)));
    }

    [Fact]
    public async Task Wrong_password_is_refused()
    {
        using var smtp = await app.SystemSmtpAsync();
        var browser = app.Browser();
        var response = await browser.Submit("/Account/Login", "/Account/Login",
            ("Email", TestApp.AdminEmail), ("Password", "falsch-falsch"));
        // A refused login answers 200 and renders the form again, with the refusal text and a link
        // to password recovery, instead of redirecting.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var html = await response.Content.ReadAsStringAsync();
        Assert.Contains("Anmeldung fehlgeschlagen", html);
        Assert.Contains("/Account/ForgotPassword", html);
        // The failed attempt left no session behind: the protected page still redirects.
        Assert.Equal(HttpStatusCode.Redirect, (await browser.GetAsync("/Platform/Home")).StatusCode);
    }

    [Fact]
    public async Task Platform_admin_lands_on_platform_home_and_logs_out()
    {
        var browser = app.Browser();
        var login = await browser.Submit("/Account/Login", "/Account/Login",
            ("Email", TestApp.AdminEmail), ("Password", TestApp.AdminPassword));
        Assert.Equal("/Platform", login.Location());
        Assert.Contains("Vereine", await browser.Page("/Platform/Home"));

        var logout = await browser.Submit("/Platform/Home", "/Account/Logout");
        // After logout the same page redirects to the login again, proving the cookie was dropped.
        Assert.StartsWith("/Account/Login", logout.Location());
        var after = await browser.GetAsync("/Platform/Home");
        Assert.Equal(HttpStatusCode.Redirect, after.StatusCode);
        Assert.Contains("/Account/Login", after.Location());
    }
}
