/*
 * Entity Framework Core context over the image library: it exposes one set per entity type,
 * including the three ImageAsset pairing types, and takes its table mapping from configuration
 * classes rather than defining it here.
 */
using Microsoft.EntityFrameworkCore;
using Torletec.Core.Entities;

namespace Torletec.Data;

public class TorletecDbContext(DbContextOptions<TorletecDbContext> options) : DbContext(options)
{
    public DbSet<ImageAsset> ImageAssets => Set<ImageAsset>();
    public DbSet<LibraryFolder> LibraryFolders => Set<LibraryFolder>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<Collection> Collections => Set<Collection>();
    public DbSet<SavedSearch> SavedSearches => Set<SavedSearch>();
    public DbSet<ImageAssetCategory> ImageAssetCategories => Set<ImageAssetCategory>();
    public DbSet<ImageAssetTag> ImageAssetTags => Set<ImageAssetTag>();
    public DbSet<ImageAssetCollection> ImageAssetCollections => Set<ImageAssetCollection>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        // Scans this assembly for configuration classes by reflection, so a new configuration
        // class there is applied without editing this method.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(TorletecDbContext).Assembly);
    }
}
