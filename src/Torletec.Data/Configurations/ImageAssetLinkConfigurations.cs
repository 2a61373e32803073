using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Torletec.Core.Entities;

namespace Torletec.Data.Configurations;

// Each link row goes with the image and with the category, tag or collection it joins.

public class ImageAssetCategoryConfiguration : IEntityTypeConfiguration<ImageAssetCategory>
{
    public void Configure(EntityTypeBuilder<ImageAssetCategory> builder)
    {
        builder.HasKey(l => new { l.ImageAssetId, l.CategoryId });
        builder.HasOne<ImageAsset>().WithMany(a => a.ImageAssetCategories)
            .HasForeignKey(l => l.ImageAssetId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne<Category>().WithMany()
            .HasForeignKey(l => l.CategoryId).OnDelete(DeleteBehavior.Cascade);
    }
}

public class ImageAssetTagConfiguration : IEntityTypeConfiguration<ImageAssetTag>
{
    public void Configure(EntityTypeBuilder<ImageAssetTag> builder)
    {
        builder.HasKey(l => new { l.ImageAssetId, l.TagId });
        builder.HasOne<ImageAsset>().WithMany(a => a.ImageAssetTags)
            .HasForeignKey(l => l.ImageAssetId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne<Tag>().WithMany()
            .HasForeignKey(l => l.TagId).OnDelete(DeleteBehavior.Cascade);
    }
}

public class ImageAssetCollectionConfiguration : IEntityTypeConfiguration<ImageAssetCollection>
{
    public void Configure(EntityTypeBuilder<ImageAssetCollection> builder)
    {
        builder.HasKey(l => new { l.ImageAssetId, l.CollectionId });
        builder.HasOne<ImageAsset>().WithMany(a => a.ImageAssetCollections)
            .HasForeignKey(l => l.ImageAssetId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne<Collection>().WithMany()
            .HasForeignKey(l => l.CollectionId).OnDelete(DeleteBehavior.Cascade);
    }
}
