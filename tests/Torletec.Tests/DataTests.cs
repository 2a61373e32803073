using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Torletec.Core.Entities;
using Torletec.Data;

namespace Torletec.Tests;

public class DataTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("torletec-data-").FullName;
    private readonly ServiceProvider _services;

    public DataTests()
    {
        // A folder that does not exist yet: AddData makes it.
        _services = new ServiceCollection().AddData(Path.Combine(_root, "nested", "library.db")).BuildServiceProvider();
        using var scope = _services.CreateScope();
        scope.ServiceProvider.GetRequiredService<TorletecDbContext>().Database.EnsureCreated();
    }

    public void Dispose()
    {
        _services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    private TorletecDbContext NewContext() => _services.CreateScope().ServiceProvider.GetRequiredService<TorletecDbContext>();

    [Fact]
    public void A_bare_file_name_is_a_database_in_the_working_folder()
    {
        using var services = new ServiceCollection().AddData("library.db").BuildServiceProvider();
        using var scope = services.CreateScope();
        Assert.Equal("Data Source=library.db", scope.ServiceProvider.GetRequiredService<TorletecDbContext>().Database.GetConnectionString());
    }

    [Fact]
    public async Task An_image_with_its_links_is_stored_and_removing_its_folder_removes_image_and_links()
    {
        int imageId;
        using (var db = NewContext())
        {
            var folder = new LibraryFolder { Name = "pics", Path = "/pics", IsEnabled = true };
            var tag = new Tag { Name = "Sky", NormalizedName = "sky" };
            var category = new Category { Name = "Nature" };
            var collection = new Collection { Name = "Best" };
            db.AddRange(folder, tag, category, collection);
            await db.SaveChangesAsync();

            var image = new ImageAsset { FilePath = "/pics/a.png", FileName = "a.png", LibraryFolderId = folder.Id, ContentHash = "abc" };
            db.Add(image);
            await db.SaveChangesAsync();
            imageId = image.Id;
            db.AddRange(
                new ImageAssetTag { ImageAssetId = image.Id, TagId = tag.Id },
                new ImageAssetCategory { ImageAssetId = image.Id, CategoryId = category.Id },
                new ImageAssetCollection { ImageAssetId = image.Id, CollectionId = collection.Id });
            await db.SaveChangesAsync();
        }

        using (var db = NewContext())
        {
            var image = await db.ImageAssets
                .Include(a => a.ImageAssetTags).Include(a => a.ImageAssetCategories).Include(a => a.ImageAssetCollections)
                .SingleAsync();
            Assert.Equal(("a.png", "abc"), (image.FileName, image.ContentHash));
            Assert.Equal("Sky", (await db.Tags.SingleAsync(t => t.Id == image.ImageAssetTags.Single().TagId)).Name);
            Assert.Equal("Nature", (await db.Categories.SingleAsync(c => c.Id == image.ImageAssetCategories.Single().CategoryId)).Name);
            Assert.Equal("Best", (await db.Collections.SingleAsync(c => c.Id == image.ImageAssetCollections.Single().CollectionId)).Name);

            db.LibraryFolders.Remove(await db.LibraryFolders.SingleAsync());
            await db.SaveChangesAsync();
        }

        using (var db = NewContext())
        {
            Assert.False(await db.ImageAssets.AnyAsync(a => a.Id == imageId));
            Assert.Empty(await db.ImageAssetTags.ToListAsync());
            Assert.Empty(await db.ImageAssetCategories.ToListAsync());
            Assert.Empty(await db.ImageAssetCollections.ToListAsync());
            Assert.Equal(1, await db.Tags.CountAsync());
        }
    }

    [Fact]
    public async Task Deleting_a_tag_category_or_collection_removes_only_its_links()
    {
        using var db = NewContext();
        var folder = new LibraryFolder { Name = "pics", Path = "/pics" };
        var parent = new Category { Name = "Parent" };
        var tag = new Tag { Name = "t", NormalizedName = "t" };
        var collection = new Collection { Name = "c" };
        db.AddRange(folder, parent, tag, collection);
        await db.SaveChangesAsync();
        var child = new Category { Name = "Child", ParentId = parent.Id };
        var image = new ImageAsset { FilePath = "/pics/a.png", LibraryFolderId = folder.Id };
        db.AddRange(child, image);
        await db.SaveChangesAsync();
        db.AddRange(
            new ImageAssetCategory { ImageAssetId = image.Id, CategoryId = child.Id },
            new ImageAssetTag { ImageAssetId = image.Id, TagId = tag.Id },
            new ImageAssetCollection { ImageAssetId = image.Id, CollectionId = collection.Id });
        await db.SaveChangesAsync();

        db.Categories.Remove(parent);
        db.Tags.Remove(tag);
        db.Collections.Remove(collection);
        await db.SaveChangesAsync();

        using var fresh = NewContext();
        Assert.Empty(await fresh.Categories.ToListAsync());
        Assert.Equal(0, await fresh.ImageAssetCategories.CountAsync() + await fresh.ImageAssetTags.CountAsync() + await fresh.ImageAssetCollections.CountAsync());
        Assert.Equal(1, await fresh.ImageAssets.CountAsync());
    }
}
