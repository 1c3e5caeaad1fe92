using Microsoft.EntityFrameworkCore;

namespace cyrelor.Infrastructure.Extensions;

public static class ModelBuilderExtensions
{
    /// <summary>
    /// Turns every cascading delete between entities into Restrict, so deleting a row that others
    /// still point at fails instead of deleting them; owned types keep their cascade.
    /// </summary>
    public static ModelBuilder RemoveCascadeDeleteConvention(this ModelBuilder modelBuilder)
    {
        var cascades = modelBuilder.Model.GetEntityTypes()
            .SelectMany(t => t.GetForeignKeys())
            .Where(fk => !fk.IsOwnership && fk.DeleteBehavior == DeleteBehavior.Cascade);

        foreach (var foreignKey in cascades)
            foreignKey.DeleteBehavior = DeleteBehavior.Restrict;

        return modelBuilder;
    }
}
