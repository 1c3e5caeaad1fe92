/*
 * Maps the application's domain types to the database through Entity Framework Core and scopes
 * each context instance to one tenant, whose id is read once when the context is built. The model
 * is built from the explicit relationships and composite keys here, the configuration classes
 * found in this assembly, and a soft-delete query filter for every ISoftDelete type. Each
 * SaveChanges or SaveChangesAsync call first stamps the context tenant id on new entities, then
 * queues an AuditLog row per audited change, then fills formatted created and updated timestamps
 * in the tenant admin's time zone, and only then writes. The timestamp and date helpers find their
 * settings by walking from the tenant's Admin role to its first user and on to that user's Setting
 * row.
 */
using System.Globalization;
using System.Reflection;
using Ardalis.GuardClauses;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Domain.Entities.Arbitration;
using cyrelor.Domain.Entities.Enrollment;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Entities.BackgroundJob;
using cyrelor.Domain.Entities.ImageAggregate;
using cyrelor.Domain.Entities.NewsletterAggregate;
using cyrelor.Domain.Entities.PatientAggregate;
using cyrelor.Domain.Entities.UserAggregate.ValueObjects;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Extensions;
using cyrelor.Domain.Interfaces;
using cyrelor.Domain.ValueObjects;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Persistence.Interceptors;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.AppSettings;
using Microsoft.Extensions.Options;
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace cyrelor.Infrastructure.Data.Context;

/// <summary>
/// Holds per-instance tenant, user and interceptor state, so each instance serves one tenant and
/// one request's user.
/// </summary>
public sealed class DatabaseContext : DbContext
{
    /// <summary>
    /// Comes from the connection string options and is applied in OnModelCreating only when it is
    /// not blank; it stays null when the options-only constructor is used.
    /// </summary>
    private readonly string _collation;
    private readonly PublishDomainEventsInterceptor _publishDomainEventsInterceptor;
    private readonly CreateOrUpdateAuditableEntitiesInterceptor _createOrUpdateAuditableEntitiesInterceptor;
    /// <summary>
    /// Captured once from the tenant provider; it drives the tenant stamping in SetTenantIds, the
    /// TenantId of each AuditLog, and the settings lookups. It is Guid.Empty when the options-only
    /// constructor is used.
    /// </summary>
    private readonly Guid _currentTenantId;
    private readonly ICurrentUserProvider _currentUserProvider;

    /// <summary>
    /// Sets no fields, so the tenant id stays Guid.Empty, the collation is skipped and the user
    /// provider and interceptors are null.
    /// </summary>
    public DatabaseContext(DbContextOptions<DatabaseContext> dbOptions) : base(dbOptions)
    {
    }

    /// <summary>
    /// Chains to the options-only constructor so the base DbContext gets its options before the
    /// tenant id, user provider and interceptors are stored.
    /// </summary>
    public DatabaseContext(
        IOptions<ConnectionStrings> options,

        DbContextOptions<DatabaseContext> dbOptions,
        CreateOrUpdateAuditableEntitiesInterceptor createOrUpdateAuditableEntitiesInterceptor,
        PublishDomainEventsInterceptor publishDomainEventsInterceptor,
        ITenantProvider tenantProvider,
        ICurrentUserProvider currentUserProvider) : this(dbOptions)
    {
        _publishDomainEventsInterceptor = publishDomainEventsInterceptor;
        _createOrUpdateAuditableEntitiesInterceptor = createOrUpdateAuditableEntitiesInterceptor;
        _collation = options.Value.Collation;
        _currentTenantId = tenantProvider.GetCurrentTenantId();
        _currentUserProvider = currentUserProvider;
    }


    /// <summary>
    /// The getter rewrites both tracker settings on every access, and every ChangeTracker use in
    /// this class, such as DetectChanges and Entries, goes through it.
    /// </summary>
    public override ChangeTracker ChangeTracker
    {
        get
        {
            // With lazy loading off, navigation properties stay unloaded unless a query includes
            // them or loads them explicitly.
            base.ChangeTracker.LazyLoadingEnabled = false;
            // Dependents of a deleted principal are marked Deleted only when changes are saved,
            // not at the moment the principal is marked.
            base.ChangeTracker.CascadeDeleteTiming = CascadeTiming.OnSaveChanges;
            base.ChangeTracker.CascadeDeleteTiming = CascadeTiming.OnSaveChanges;
            return base.ChangeTracker;
        }
    }
    /// <summary>
    /// Each set property returns the context's shared Set&lt;T&gt;() for that type; nothing is
    /// cached in a field.
    /// </summary>
    public DbSet<Token> Tokens => Set<Token>();

    public DbSet<User> Users => Set<User>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<Image> Images => Set<Image>();
    public DbSet<Newsletter> Newsletters => Set<Newsletter>();


    public DbSet<AppModule> AppModules => Set<AppModule>();

    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Team> Teams => Set<Team>();
    public DbSet<UserTeam> UserTeams => Set<UserTeam>();
    public DbSet<TeamAppModule> TeamModules => Set<TeamAppModule>();
    public DbSet<OTP> OTP => Set<OTP>();
    public DbSet<Claim> Claims => Set<Claim>();

    public DbSet<State> States => Set<State>();
    public DbSet<ClaimConfigurationReason> ClaimConfigurationReasons => Set<ClaimConfigurationReason>();
    public DbSet<ClaimConfigurationRule> ClaimConfigurationRules => Set<ClaimConfigurationRule>();
    public DbSet<ClaimConfigurationStatus> ClaimsConfigurationStatus => Set<ClaimConfigurationStatus>();
    public DbSet<ClaimStatus> ClaimsStatus => Set<ClaimStatus>();
    public DbSet<ClaimType> ClaimTypes => Set<ClaimType>();
    public DbSet<PayerType> PayerTypes => Set<PayerType>();
    public DbSet<ClaimAssignment> ClaimAssignments => Set<ClaimAssignment>();

    public DbSet<Carrier> Carriers => Set<Carrier>();

    public DbSet<Client> Clients => Set<Client>();

    public DbSet<Patient> Patients => Set<Patient>();

    public DbSet<PatientVerification> PatientVerifications => Set<PatientVerification>();

    public DbSet<ServiceProvider> ServiceProviders => Set<ServiceProvider>();


    public DbSet<ClaimConfigurationRuleDetail> ClaimConfigurationRuleDetails => Set<ClaimConfigurationRuleDetail>();

    public DbSet<Payer> Payers => Set<Payer>();

    public DbSet<ServiceLine> ServiceLines => Set<ServiceLine>();

    public DbSet<ServiceLocation> ServiceLocations => Set<ServiceLocation>();

    public DbSet<ARModel> ARModels => Set<ARModel>();

    public DbSet<ClaimConfigurationRuleFieldValue> ClaimConfigurationRuleFieldValues =>
        Set<ClaimConfigurationRuleFieldValue>();

    public DbSet<ClaimConfigurationRuleField> ClaimConfigurationRuleFields => Set<ClaimConfigurationRuleField>();

    public DbSet<PracticeDivision> PracticeDivisions => Set<PracticeDivision>();

    public DbSet<ImportedClaim> ImportedClaims => Set<ImportedClaim>();

    public DbSet<WorkLoadManagementRule> WorkLoadManagementRules => Set<WorkLoadManagementRule>();

    public DbSet<WorkLoadManagementRuleDetail> WorkLoadManagementRuleDetails => Set<WorkLoadManagementRuleDetail>();

    public DbSet<TransferredDepartment> TransferredDepartments => Set<TransferredDepartment>();

    public DbSet<ResolutiveStep> ResolutiveSteps => Set<ResolutiveStep>();

    public DbSet<Tenant> Tenants => Set<Tenant>();

    public DbSet<Note> Notes => Set<Note>();
    
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<ClaimFollowUpAssignment> ClaimFollowUpAssignments => Set<ClaimFollowUpAssignment>();

    public DbSet<Remark> Remarks => Set<Remark>();

    public DbSet<UserCompletedClaim> UserCompletedClaims => Set<UserCompletedClaim>();

    public DbSet<ClaimDocument> ClaimDocuments => Set<ClaimDocument>();


    public DbSet<AppealScript> AppealScripts => Set<AppealScript>();


    public DbSet<ActionableStep> ActionableSteps => Set<ActionableStep>();

    public DbSet<AppealTemplate> AppealTemplates => Set<AppealTemplate>();

    public DbSet<AppealDetails> AppealDetails => Set<AppealDetails>();

    public DbSet<AppealDocument> AppealDocuments => Set<AppealDocument>();

    public DbSet<AdditionalAppealInformation> AdditionalAppealInformation => Set<AdditionalAppealInformation>();
    public DbSet<Appeal> Appeals => Set<Appeal>();

    public DbSet<ArbitrationLitigationTemplate> ArbitrationLitigationTemplates =>
        Set<ArbitrationLitigationTemplate>();

    public DbSet<ArbitrationLitigationTemplateUploadFields> ArbitrationLitigationTemplateUploadFields =>
        Set<ArbitrationLitigationTemplateUploadFields>();

    public DbSet<ClaimFollowUp> ClaimFollowUps => Set<ClaimFollowUp>();

    public DbSet<ClaimFollowUpDocument> ClaimFollowUpDocuments => Set<ClaimFollowUpDocument>();

    public DbSet<FeeSchedule> FeeSchedules => Set<FeeSchedule>();

    public DbSet<FeeScheduleDocument> FeeScheduleDocuments => Set<FeeScheduleDocument>();

    /// <summary>
    /// The property is named Modifiers but maps the ModifierAggregate type.
    /// </summary>
    public DbSet<ModifierAggregate> Modifiers => Set<ModifierAggregate>();
    public DbSet<ModifierCondition> ModifierConditions => Set<ModifierCondition>();

    public DbSet<FeeScheduleRule> FeeScheduleRules => Set<FeeScheduleRule>();

    public DbSet<FeeScheduleRVUBundlingLogic> FeeScheduleRVUBundlingLogics => Set<FeeScheduleRVUBundlingLogic>();

    public DbSet<RVUBundlingLogic> RVUBundlingLogics => Set<RVUBundlingLogic>();

    public DbSet<ClaimSnapshotForMER> MERClaimSnapshots => Set<ClaimSnapshotForMER>();

    public DbSet<ImportedClaimForMER> ImportedMERClaims => Set<ImportedClaimForMER>();

    public DbSet<MERServiceLine> MERServiceLines => Set<MERServiceLine>();

    public DbSet<BackgroundJob> BackgroundJobs => Set<BackgroundJob>();
    public DbSet<PerDayCapacity> PerDayCapacities => Set<PerDayCapacity>();

    public DbSet<UserAppModule> UserAppModules => Set<UserAppModule>();
    public DbSet<UserPayerType> UserPayerTypes => Set<UserPayerType>();

    public DbSet<RoleAppModule> RoleAppModules => Set<RoleAppModule>();

    public DbSet<UserLeaves> UserLeaves => Set<UserLeaves>();

    public DbSet<Placeholder> Placeholders => Set<Placeholder>();
    public DbSet<TemplatePlaceholder> TemplatePlaceholders => Set<TemplatePlaceholder>();

    public DbSet<ApprovalManagement> ApprovalManagements => Set<ApprovalManagement>();
    
    public DbSet<ClaimImportedHistory> ClaimImportedHistory => Set<ClaimImportedHistory>();
    public DbSet<ClaimTransferHistory> ClaimTransferHistory => Set<ClaimTransferHistory>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AppModule>().ToTable("AppModules");

        // A blank or missing collation leaves the database default in place.
        if (!string.IsNullOrWhiteSpace(_collation))
        {
            modelBuilder.UseCollation(_collation);
        }

        modelBuilder.Entity<Role>()
            .HasOne(r => r.CreatedBy)
            .WithMany(u => u.CreatedRoles)
            .HasForeignKey(r => r.CreatedById);

        // TenantId is part of the key, so a given user and payer type pair can exist once per
        // tenant; for example the same pair under two tenants gives two rows, while a second row
        // for one tenant breaks the key.
        modelBuilder.Entity<UserPayerType>()
            .HasKey(rt => new { rt.UserId, rt.PayerTypeId, rt.TenantId });
        // IsRequired(false) makes both foreign keys of this join optional even though they are
        // also part of the key.
        modelBuilder.Entity<UserPayerType>()
            .HasOne(rt => rt.User)
            .WithMany(r => r.UserPayerTypes)
            .HasForeignKey(rt => rt.UserId)
            .IsRequired(false);
        modelBuilder.Entity<UserPayerType>()
            .HasOne(rt => rt.PayerType)
            .WithMany(pt => pt.AssignedUserPayerTypes)
            .HasForeignKey(rt => rt.PayerTypeId)
                .IsRequired(false);

        // Same tenant-scoped composite key pattern as UserPayerType, linking roles to app modules.
        modelBuilder.Entity<RoleAppModule>()
            .HasKey(rt => new { rt.RoleId, rt.AppModuleId, rt.TenantId });
        modelBuilder.Entity<RoleAppModule>()
            .HasOne(rt => rt.Role)
            .WithMany(r => r.AssignedRoleAppModules)
            .HasForeignKey(rt => rt.RoleId)
            .IsRequired(false);
        modelBuilder.Entity<RoleAppModule>()
            .HasOne(rt => rt.AppModule)
            .WithMany(pt => pt.RoleAppModules)
            .HasForeignKey(rt => rt.AppModuleId)
                .IsRequired(false);

        // Same pattern again, linking users directly to app modules per tenant.
        modelBuilder.Entity<UserAppModule>()
            .HasKey(rt => new { rt.UserId, rt.AppModuleId, rt.TenantId });
        modelBuilder.Entity<UserAppModule>()
            .HasOne(rt => rt.User)
            .WithMany(r => r.UserAppModules)
            .HasForeignKey(rt => rt.UserId)
            .IsRequired(false);
        modelBuilder.Entity<UserAppModule>()
            .HasOne(rt => rt.AppModule)
            .WithMany(pt => pt.UserAppModules)
            .HasForeignKey(rt => rt.AppModuleId)
            .IsRequired(false);


        // Domain event lists are excluded from the model so they are not taken for navigations.
        // The assembly's configuration classes are applied next, so the explicit settings written
        // after this call override any matching ones from those classes.
        modelBuilder.Ignore<List<IDomainEvent>>()
            .ApplyConfigurationsFromAssembly(Assembly.GetExecutingAssembly())
            .RemoveCascadeDeleteConvention();


        // Gives the foreign key a fixed constraint name instead of the one the convention would
        // generate.
        modelBuilder.Entity<Permission>()
            .HasOne(p => p.AppModule)
            .WithMany(m => m.Permissions)
            .HasForeignKey(p => p.AppModuleId)
            .HasConstraintName("FK_Permissions_AppModules_AppModuleId");

        // Notes → CreatedByUser (FK to Users)
        modelBuilder.Entity<Note>()
            .HasOne(n => n.CreatedByUser)
            .WithMany()
            .HasForeignKey(n => n.CreatedById);

        // Claim → FollowUpAssignment → One-to-One (both directions)
        modelBuilder.Entity<Claim>()
            .HasOne(c => c.ClaimFollowUpAssignment)
            .WithOne(fa => fa.Claim)
            .HasForeignKey<ClaimFollowUpAssignment>(fa => fa.ClaimId);

        // The foreign key of this relationship is left for EF Core conventions to find.
        modelBuilder.Entity<Claim>()
            .HasMany(c => c.ClaimAssignments)
            .WithOne(ca => ca.Claim);

        // The index is non-unique, so a claim can have several completed-claim rows.
        modelBuilder.Entity<UserCompletedClaim>()
            .HasIndex(x => x.ClaimId)
            .IsUnique(false); // Optional: just to optimize `.Any()` or `.First()` queries


        // All three user and module links use Restrict with no inverse collection, so deleting a
        // user or app module that an assignment still points to is refused by the database instead
        // of removing the assignment.
        modelBuilder.Entity<ClaimAssignment>(entity =>
        {
            entity.HasOne(ca => ca.AssignedUser)
                .WithMany()
                .HasForeignKey(ca => ca.AssignedUserId)
                .OnDelete(DeleteBehavior.Restrict);

            entity.HasOne(ca => ca.DeclinedByUser)
                .WithMany()
                .HasForeignKey(ca => ca.DeclinedByUserId)
                .OnDelete(DeleteBehavior.Restrict);
            

            entity.HasOne(ca => ca.AppModule)
                .WithMany()
                .HasForeignKey(ca => ca.AppModuleId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // These three appeal types get their keys declared explicitly on Id.
        modelBuilder.Entity<AdditionalAppealInformation>().HasKey(a => a.Id);
        modelBuilder.Entity<AppealDetails>().HasKey(a => a.Id);
        modelBuilder.Entity<AppealDocument>().HasKey(a => a.Id);

        // Runs last so that every entity type registered above, including those from configuration
        // classes, is checked. Reflection is used because HasQueryFilter needs the entity type as
        // a generic argument. Each ISoftDelete type then has rows with IsDeleted true hidden from
        // all queries unless the query ignores filters.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            if (typeof(ISoftDelete).IsAssignableFrom(entityType.ClrType))
                typeof(DatabaseContext)
                    .GetMethod(nameof(SetSoftDeleteFilter), BindingFlags.NonPublic | BindingFlags.Static)?
                    .MakeGenericMethod(entityType.ClrType)
                    .Invoke(null, [modelBuilder]);
    }

    /// <summary>
    /// Found by name with NonPublic and Static binding. If it is renamed or made non-static,
    /// GetMethod returns null and the ?. skips it, so no soft-delete filter is added.
    /// </summary>
    private static void SetSoftDeleteFilter<TEntity>(ModelBuilder modelBuilder)
        where TEntity : class, ISoftDelete
    {
        modelBuilder.Entity<TEntity>()
            .HasQueryFilter(e => !e.IsDeleted);
    }

    /// <summary>
    /// Adds the two interceptors to this instance's options; their order here is the order they
    /// were registered in.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.AddInterceptors(_publishDomainEventsInterceptor);
        optionsBuilder.AddInterceptors(_createOrUpdateAuditableEntitiesInterceptor);
        base.OnConfiguring(optionsBuilder);
    }

    /// <summary>
    /// UpdateAuditLogs runs after SetTenantIds, so the AuditLog rows it adds are not stamped there
    /// and it sets their TenantId itself. SetCreatedAtUpdatedAt runs after both, so it also sees
    /// the newly added audit rows among tracked entries.
    /// </summary>
    public override int SaveChanges()
    {
        SetTenantIds();
        UpdateAuditLogs();
        SetCreatedAtUpdatedAt();
        return base.SaveChanges();
    }

    /// <summary>
    /// The three preparation steps run synchronously before the async write; the Task returned by
    /// UpdateAuditLogs is already completed, so not awaiting it loses no work.
    /// </summary>
    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        SetTenantIds();
        UpdateAuditLogs();
        SetCreatedAtUpdatedAt();
        return base.SaveChangesAsync(cancellationToken);
    }
    private Task UpdateAuditLogs()
    {
        // Detecting changes first makes property edits show up in each entry's State before the
        // filter below reads it.
        ChangeTracker.DetectChanges();

        // The list is materialised before any AuditLog is added, so the loop below does not change
        // the collection it walks and the new audit rows do not audit themselves.
        var changedEntries = ChangeTracker.Entries()
            .Where(e =>
                (e.State == EntityState.Added ||
                 e.State == EntityState.Modified ||
                 e.State == EntityState.Deleted) &&
                !ShouldSkipAudit(e.Entity))
            .ToList();

        if (changedEntries.Any())
        {
            CurrentUser? currentUser = null;

            // If resolving the current user throws, the exception is swallowed and every log in
            // this save gets Guid.Empty as its UserId.
            try
            {
                currentUser = _currentUserProvider.GetCurrentUser();
            }
            catch (Exception)
            {
                // Optionally log or ignore
            }

            foreach (var entry in changedEntries)
            {
                // EntityId holds only the first primary-key property found, so for composite keys
                // only part of the key is recorded. Action is the state name, such as "Added", and
                // Changes is filled only for modified entries; added and deleted ones get an empty
                // string.
                var auditLog = new AuditLog
                {
                    UserId = currentUser?.Id ?? Guid.Empty,
                    EntityType = entry.Entity.GetType().Name,
                    EntityId = entry.Properties.FirstOrDefault(p => p.Metadata.IsPrimaryKey())?.CurrentValue
                        ?.ToString(),
                    Action = entry.State.ToString(),
                    Timestamp = DateTime.UtcNow,
                    Changes = entry.State == EntityState.Modified ? GetChanges(entry) : string.Empty,
                    TenantId = _currentTenantId
                };

                AuditLogs.Add(auditLog);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a property-name to old and new value map and serialises it to compact JSON; with no
    /// recorded changes the result is "{}".
    /// </summary>
    private static string GetChanges(EntityEntry entry)
    {
        var changes = new Dictionary<string, object>();

        switch (entry.State)
        {
            case EntityState.Deleted:
                // For deletions every original value is kept, with a null new value.
                foreach (var prop in entry.OriginalValues.Properties)
                {
                    var originalValue = entry.OriginalValues[prop];
                    changes[prop.Name] = new { OldValue = originalValue, NewValue = (string?)null };
                }

                break;

            case EntityState.Modified:
                // Runs one database query per modified entry to read the stored row; if the row is
                // not found the map stays empty.
                var dbValues = entry.GetDatabaseValues();
                if (dbValues != null)
                {
                    foreach (var prop in entry.Properties.Where(p => p.IsModified))
                    {
                        var oldValue = dbValues[prop.Metadata.Name];
                        var newValue = prop.CurrentValue;

                        // Only values that are both non-null and unequal are recorded; for example
                        // Name changing from "A" to "B" gives
                        // {"Name":{"OldValue":"A","NewValue":"B"}}, while a change to or from null
                        // is left out.
                        if (oldValue != null && newValue != null && !oldValue.Equals(newValue))
                            changes[prop.Metadata.Name] = new { OldValue = oldValue, NewValue = newValue };
                    }
                }

                break;
        }

        return JsonSerializer.Serialize(changes, new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// Only new BaseEntity entries with an empty TenantId get the context tenant, so a tenant set
    /// explicitly before saving is kept.
    /// </summary>
    private void SetTenantIds()
    {
        foreach (var entry in ChangeTracker.Entries<BaseEntity>())
            if (entry.State == EntityState.Added && entry.Entity.TenantId == Guid.Empty)
                entry.Entity.TenantId = _currentTenantId;
    }

    /// <summary>
    /// Runs up to three queries, Admin role then the first user in that role then that user's
    /// Setting, all filtered by tenant, and returns null as soon as any step finds nothing.
    /// </summary>
    public Setting GetTenantAdminSettings()
    {
       
        // A context with no tenant falls back to a fixed tenant id parsed from the literal below
        // instead of returning nothing.
        if (_currentTenantId == Guid.Empty)
        {
            var currentTenantId = Guid.Empty;
            currentTenantId =  Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A");

            var adminRole = Roles.Where(r => r.Name == "Admin" && r.TenantId == currentTenantId).FirstOrDefault();
            if (adminRole is not null)
            {
                var adminUser = Users
                    .Where(u => u.RoleId == adminRole.Id && u.TenantId == currentTenantId).FirstOrDefault();
                if (adminUser is not null)
                {
                    var adminSettings = Settings.Where(u => u.UserId == adminUser.Id && u.TenantId == currentTenantId).FirstOrDefault();

                    return adminSettings;
                }

                return null;
            }

            return null;
        }
        else
        {
            // Same lookup chain as above, filtered by the context's own tenant id.
            var adminRole = Roles.Where(r => r.Name == "Admin" && r.TenantId == _currentTenantId).FirstOrDefault();
            if (adminRole is null)
                return null;
            var adminUser = Users.Where(u => u.RoleId == adminRole.Id && u.TenantId == _currentTenantId)
                .FirstOrDefault();
            if (adminUser is null)
                return null;
            var adminSettings = Settings.Where(u => u.UserId == adminUser.Id && u.TenantId == _currentTenantId)
                .FirstOrDefault();

            return adminSettings;
        }

        
    }

    /// <summary>
    /// Called on every save, so the settings queries run each time; when no settings are found no
    /// formatted timestamps are written. An unknown time zone id makes FindSystemTimeZoneById
    /// throw, which stops the save before anything is written.
    /// </summary>
    public void SetCreatedAtUpdatedAt()
    {
        var settings = GetTenantAdminSettings();
        if (settings is not null)
        {
            TimeZoneInfo localZone = TimeZoneInfo.FindSystemTimeZoneById(settings.Timezone);
            // Missing formats fall back to fixed patterns; the stored value combines the date
            // format, a space and the time format.
            string timeFormat = settings.TimeFormat ?? "yyyy-MM-dd HH:mm:ss";
            string dateFormat = settings.DateFormat ?? "yyyy-MM-dd";
            foreach (var entry in ChangeTracker.Entries<IAuditableEntity>())
            {
                // The local time is taken for each entry, so entries in one save can differ by the
                // time the loop takes.
                var localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, localZone);
                if (entry.State == EntityState.Added)
                {
                    entry.Entity.CreatedAtFormatted = localTime.ToString(dateFormat + " " +timeFormat);
                    entry.Entity.CreatedAtTimeOnlyFormatted = localTime.ToString(timeFormat);
                    entry.Entity.CreatedAtDateOnlyFormatted = localTime.ToString(dateFormat);
                }
                if (entry.State == EntityState.Modified)
                {
                    entry.Entity.UpdatedAtFormatted = localTime.ToString(dateFormat + " " +timeFormat);
                    entry.Entity.UpdatedAtTimeOnlyFormatted = localTime.ToString(timeFormat);
                    entry.Entity.UpdatedAtDateOnlyFormatted = localTime.ToString(dateFormat);
                }
            }
        }
    }

    /// <summary>
    /// Turns a stored date string into the tenant admin's time zone and formats, returning an empty
    /// string when the context has no tenant or the input is empty or cannot be parsed.
    /// </summary>
    public string GetDateInSettingsFormat(string dateString)
    {
        if (_currentTenantId == Guid.Empty || string.IsNullOrEmpty(dateString))
        {
            return string.Empty;
        }
        // RoundtripKind keeps the offset information: a trailing Z gives a Utc value, an explicit
        // offset gives a Local value, and no offset at all gives Unspecified.
        if (!DateTime.TryParse(dateString, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dateValue))
        {
            return string.Empty;
        }
        // Values without a time zone are taken to be UTC, and Local values are converted to UTC,
        // so ConvertTimeFromUtc below always receives a UTC value.
        if (dateValue.Kind == DateTimeKind.Unspecified)
        {
            dateValue = DateTime.SpecifyKind(dateValue, DateTimeKind.Utc);
        }
        else if (dateValue.Kind == DateTimeKind.Local)
        {
            dateValue = dateValue.ToUniversalTime();
        }

        var settings = GetTenantAdminSettings();
        // With no admin settings the value stays in UTC and the fallback formats below are used.
        TimeZoneInfo localZone = settings is null ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(settings.Timezone);
        var localTime = TimeZoneInfo.ConvertTimeFromUtc(dateValue, localZone);

        string timeFormat = settings?.TimeFormat ?? "HH:mm:ss";
        string dateFormat = settings?.DateFormat ?? "yyyy-MM-dd";
        return localTime.ToString(dateFormat + " " +timeFormat);
    }
    
    /// <summary>
    /// Changes to these entity types produce no AuditLog row; adding a type here removes it from
    /// auditing.
    /// </summary>
    private static bool ShouldSkipAudit(object entity)
    {
        return entity is User
               || entity is Token
               || entity is Tenant
               || entity is Role
               || entity is Email
               || entity is Username
               || entity is ClaimAssignment;
    }
}
