using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Deskfolio.Server.Data;

/// <summary>
/// Design-time factory for EF Core tooling (dotnet-ef migrations).
/// </summary>
/// <remarks>
/// At design time any database path works, because migrations are
/// generated from the model and migration code rather than by opening
/// this database.
/// </remarks>
public sealed class DeskfolioDbContextFactory : IDesignTimeDbContextFactory<DeskfolioDbContext>
{
    /// <summary>
    /// The args are ignored, so every design-time command gets the same options.
    /// </summary>
    public DeskfolioDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<DeskfolioDbContext>()
            .UseSqlite("Data Source=deskfolio-design-time.db")
            .Options;

        return new DeskfolioDbContext(options);
    }
}
