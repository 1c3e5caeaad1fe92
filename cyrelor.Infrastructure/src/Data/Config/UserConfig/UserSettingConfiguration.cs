/*
 * Maps the user Setting entity for Entity Framework Core. Currency, timezone, date format and time
 * format are all required, and the two format columns are much shorter than the others.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using cyrelor.Domain.Entities.UserAggregate;

namespace cyrelor.Infrastructure.Data.Config.UserConfig;

public class UserSettingConfiguration : IEntityTypeConfiguration<Setting>
{
    public void Configure(EntityTypeBuilder<Setting> builder)
    {
        builder.Property(p => p.Currency).HasMaxLength(199).IsRequired();

        builder.Property(p => p.Timezone).HasMaxLength(199).IsRequired();

        builder.Property(p => p.DateFormat).HasMaxLength(20).IsRequired();

        builder.Property(p => p.TimeFormat).HasMaxLength(20).IsRequired();
    }
}
