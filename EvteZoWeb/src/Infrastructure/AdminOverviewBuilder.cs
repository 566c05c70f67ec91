/*
 * Looks up the area whose overview page the controller is through AdminMenu.AreaByOverview, then
 * walks that area's entries in menu order and picks the figures for each entry by its key. The
 * service queries are awaited one after another, so an area with more counted entries makes more
 * round trips per page view. The view model only shows what these cases fill in. An entry whose
 * key matches no case gets neither a count nor a warning.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;

namespace EvteZo.Web.Infrastructure;

/// <summary>
/// Fills an area overview page: the counts of its entries and the warnings for steps that are still missing
/// (no event yet, no articles, ...), so the overview shows the organiser where to start.
/// </summary>
public class AdminOverviewBuilder
{
    public const string ViewName = "AdminOverview";

    private readonly EventService _events;
    private readonly CatalogService _catalog;
    private readonly PaymentMethodService _paymentMethods;
    private readonly UserService _users;
    private readonly TenantSnapshotProvider _snapshot;
    private readonly SystemSmtpService _systemSmtp;

    public AdminOverviewBuilder(EventService events, CatalogService catalog, PaymentMethodService paymentMethods,
        UserService users, TenantSnapshotProvider snapshot, SystemSmtpService systemSmtp)
    {
        _events = events;
        _catalog = catalog;
        _paymentMethods = paymentMethods;
        _users = users;
        _snapshot = snapshot;
        _systemSmtp = systemSmtp;
    }

    /// <param name="controller">Controller of an area overview page (see <see cref="AdminMenu.AreaByOverview"/>).</param>
    public async Task<AdminOverviewViewModel> BuildAsync(string controller, Guid tenantId)
    {
        // Only overview controllers match, compared case-insensitively: "events" finds the Anlässe
        // area, but "Menu" throws even though AreaOf places it in that area.
        var area = AdminMenu.AreaByOverview(controller)
            ?? throw new ArgumentException($"{controller} is no area overview of {nameof(AdminMenu)}.", nameof(controller));
        var model = new AdminOverviewViewModel { Area = area };

        // Counts and Warnings are both keyed by entry.Key, so the view can find an entry's figure
        // and its warning with the same key.
        foreach (var entry in area.Entries)
        {
            switch (entry.Key)
            {
                case "Events:All":
                {
                    var count = await _events.CountEventsAsync();
                    model.Counts[entry.Key] = count;
                    if (count == 0) model.Warnings[entry.Key] = "Noch keine Anlässe angelegt.";
                    break;
                }
                case "Categories":
                {
                    var count = await _catalog.CountCategoriesAsync();
                    model.Counts[entry.Key] = count;
                    if (count == 0) model.Warnings[entry.Key] = "Noch keine Kategorien angelegt.";
                    break;
                }
                case "Articles":
                {
                    var count = await _catalog.CountArticlesAsync();
                    model.Counts[entry.Key] = count;
                    if (count == 0) model.Warnings[entry.Key] = "Noch keine Artikel angelegt.";
                    break;
                }
                // Payment methods and users are counted but never warned about, so a zero count
                // here is shown as a plain number.
                case "PaymentMethods":
                    model.Counts[entry.Key] = await _paymentMethods.CountAsync();
                    break;
                case "Users":
                    model.Counts[entry.Key] = await _users.CountUsersAsync(tenantId);
                    break;
                // SMTP gets a warning and never a count.
                case "Settings:Smtp":
                {
                    // A tenant on the system server depends on that server being configured, so
                    // its own SMTP flag is not checked in that case. A tenant with its own server
                    // is judged only by the snapshot's OwnSmtpConfigured.
                    var smtpReady = _snapshot.Current.UseSystemSmtp
                        ? await _systemSmtp.IsConfiguredAsync()
                        : _snapshot.Current.OwnSmtpConfigured;
                    if (!smtpReady)
                        model.Warnings[entry.Key] = "E-Mail-Server noch nicht vollständig konfiguriert – der Verein kann keine E-Mails versenden.";
                    break;
                }
            }
        }
        return model;
    }
}
