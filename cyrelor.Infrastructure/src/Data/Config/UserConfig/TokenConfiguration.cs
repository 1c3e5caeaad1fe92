using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using cyrelor.Domain.Entities.UserAggregate;

namespace cyrelor.Infrastructure.Data.Config.UserConfig;

public class TokenConfiguration : IEntityTypeConfiguration<Token>
{
    public void Configure(EntityTypeBuilder<Token> builder)
    {
        // The id is given at construction (BaseEntity), so a token added to a tracked user through
        // User.AddToken is inserted; taken as store-generated, a set id would make it an update.
        builder.Property(t => t.Id).ValueGeneratedNever();
    }
}
