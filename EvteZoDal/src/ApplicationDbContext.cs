/*
 * Defines the database: Identity tables with Guid keys plus the club data. Every tenant-owned set
 * gets a query filter that compares TenantId with the request's tenant from ITenantProvider. Added
 * rows whose TenantId is unset are stamped with that tenant on save. Orders and menu entries carry
 * PostgreSQL's xmin as a concurrency token. Tenants, logos, mail logs and users are not filtered.
 */
using EvteZo.Dal.Entities;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Dal;

/// <summary>
/// The program's database: Identity with Guid keys plus the club data. Every tenant-owned set is
/// filtered to the current tenant (<see cref="ITenantProvider"/>); services that mean to cross
/// clubs call IgnoreQueryFilters. New tenant-owned rows without a tenant get the current one.
/// </summary>
public class ApplicationDbContext : IdentityDbContext<ApplicationUser, ApplicationRole, Guid>
{
    private readonly ITenantProvider _tenantProvider;

    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options, ITenantProvider tenantProvider)
        : base(options)
    {
        _tenantProvider = tenantProvider;
    }

    /// <summary>Read by the query filters on every query.</summary>
    private Guid? CurrentTenantId => _tenantProvider.TenantId;

    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<TenantLogo> TenantLogos => Set<TenantLogo>();
    public DbSet<Event> Events => Set<Event>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Article> Articles => Set<Article>();
    public DbSet<ArticleImage> ArticleImages => Set<ArticleImage>();
    public DbSet<EventArticle> EventArticles => Set<EventArticle>();
    public DbSet<Station> Stations => Set<Station>();
    public DbSet<StationCategory> StationCategories => Set<StationCategory>();
    public DbSet<Table> Tables => Set<Table>();
    public DbSet<PaymentMethod> PaymentMethods => Set<PaymentMethod>();
    public DbSet<EventPaymentMethod> EventPaymentMethods => Set<EventPaymentMethod>();
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<OrderItem> OrderItems => Set<OrderItem>();
    public DbSet<SmtpProviderLink> SmtpProviderLinks => Set<SmtpProviderLink>();
    public DbSet<SystemSmtpSetting> SystemSmtpSettings => Set<SystemSmtpSetting>();
    public DbSet<MailLog> MailLogs => Set<MailLog>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Called first so that the Identity tables are configured before the additions below.
        base.OnModelCreating(builder);

        // Backs the slug checks in TenantService, which also covers concurrent inserts.
        builder.Entity<Tenant>().HasIndex(t => t.Slug).IsUnique();
        builder.Entity<Tenant>().HasMany(t => t.Events).WithOne().HasForeignKey(e => e.TenantId);
        builder.Entity<TenantLogo>().HasOne<Tenant>().WithMany().HasForeignKey(l => l.TenantId);
        // The foreign key sits on ArticleImage, so each article has at most one image row.
        builder.Entity<Article>().HasOne(a => a.Image).WithOne().HasForeignKey<ArticleImage>(i => i.ArticleId);
        builder.Entity<Event>().HasMany(e => e.PaymentMethods).WithOne().HasForeignKey(p => p.EventId);
        builder.Entity<Station>().HasMany(s => s.Categories).WithOne().HasForeignKey(c => c.StationId);
        // Order numbers only need to be unique within one event.
        builder.Entity<Order>().HasIndex(o => new { o.EventId, o.OrderNumber }).IsUnique();

        // A lost race on an order or a menu pool surfaces as DbUpdateConcurrencyException, which
        // the retry loops of the services catch.
        builder.Entity<Order>().Property<uint>("xmin").HasColumnType("xid").IsRowVersion();
        // The same xmin row version as for Order, so a competing change to an EventArticle fails
        // at save.
        builder.Entity<EventArticle>().Property<uint>("xmin").HasColumnType("xid").IsRowVersion();

        // Tenant, TenantLogo, MailLog, SmtpProviderLink, SystemSmtpSetting and the users are not
        // filtered here and stay visible across clubs.
        TenantFilter<Event>(builder);
        TenantFilter<Category>(builder);
        TenantFilter<Article>(builder);
        TenantFilter<ArticleImage>(builder);
        TenantFilter<EventArticle>(builder);
        TenantFilter<Station>(builder);
        TenantFilter<StationCategory>(builder);
        TenantFilter<Table>(builder);
        TenantFilter<PaymentMethod>(builder);
        TenantFilter<EventPaymentMethod>(builder);
        TenantFilter<Order>(builder);
        TenantFilter<OrderItem>(builder);
    }

    /// <summary>
    /// The filter refers to an instance property, so EF reads CurrentTenantId again for each
    /// context instance. With no current tenant the comparison never matches, and filtered sets
    /// read as empty.
    /// </summary>
    private void TenantFilter<T>(ModelBuilder builder) where T : class, ITenantOwned =>
        builder.Entity<T>().HasQueryFilter(e => e.TenantId == CurrentTenantId);

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        StampTenant();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // Stamping runs before the base save so the stamped TenantId is part of the insert.
        StampTenant();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private void StampTenant()
    {
        // Without a current tenant nothing is stamped, and rows keep whatever TenantId they were
        // given.
        if (CurrentTenantId is not { } tenantId) return;
        foreach (var entry in ChangeTracker.Entries<ITenantOwned>())
        {
            // Only new rows with an unset TenantId are stamped. Example: a Category added during a
            // request of club A without a TenantId is saved under club A, while an explicit
            // TenantId is kept.
            if (entry.State == EntityState.Added && entry.Entity.TenantId == Guid.Empty)
                entry.Entity.TenantId = tenantId;
        }
    }
}
