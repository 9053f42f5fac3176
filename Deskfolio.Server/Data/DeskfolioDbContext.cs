using Deskfolio.Server.Models;
using Microsoft.EntityFrameworkCore;

namespace Deskfolio.Server.Data;

/// <summary>
/// The workspace database: one SQLite file in the data directory.
/// </summary>
public sealed class DeskfolioDbContext(DbContextOptions<DeskfolioDbContext> options) : DbContext(options)
{
    public DbSet<Client> Clients => Set<Client>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<LineItem> LineItems => Set<LineItem>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<CatalogItem> CatalogItems => Set<CatalogItem>();
    public DbSet<BusinessProfile> BusinessProfiles => Set<BusinessProfile>();
    public DbSet<SequenceCounter> SequenceCounters => Set<SequenceCounter>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // An accepted estimate points at the invoices made from it.
        modelBuilder.Entity<Document>()
            .HasOne(d => d.SourceDocument)
            .WithMany(d => d.ConvertedDocuments)
            .HasForeignKey(d => d.SourceDocumentId);

        // One counter row per prefix, so two allocations cannot share a sequence.
        modelBuilder.Entity<SequenceCounter>()
            .HasIndex(c => c.Prefix)
            .IsUnique();
    }
}
