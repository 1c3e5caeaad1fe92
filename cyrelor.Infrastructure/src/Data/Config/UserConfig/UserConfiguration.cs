/*
 * Maps the User entity for Entity Framework Core. It gives full name and profile image required,
 * length-capped columns, and maps the e-mail and user name value objects as owned types.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using cyrelor.Domain.Entities.UserAggregate;

namespace cyrelor.Infrastructure.Data.Config.UserConfig;

public class UserConfiguration : IEntityTypeConfiguration<User>
{
    public void Configure(EntityTypeBuilder<User> builder)
    {
        builder.Property(p => p.FullName).HasMaxLength(26).IsRequired();

        builder.Property(p => p.ProfileImage).HasMaxLength(500).IsRequired();

        // The e-mail and user name value objects live in the Users table, in columns of their own.
        builder.OwnsOne(p => p.Email, email => email.Property(e => e.Address)
            .HasColumnName("Email").HasMaxLength(DataSchemaConstants.DEFAULT_EMAIL_LENGTH));
        // The user name column takes its length limit from the e-mail constant, so changing
        // DEFAULT_EMAIL_LENGTH resizes both columns.
        builder.OwnsOne(p => p.Username, username => username.Property(u => u.UniqueName)
            .HasColumnName("Username").HasMaxLength(DataSchemaConstants.DEFAULT_EMAIL_LENGTH));
    }
}
