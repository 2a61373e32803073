using Torletec.Core.Enums;

namespace Torletec.Core.Entities;

public class ImageAsset
{
    public int Id { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
    public DateTime IndexedAt { get; set; }
    public DateTime LastSeenAt { get; set; }
    public ImageAssetStatus Status { get; set; }
    public FileAvailability Availability { get; set; }
    public int LibraryFolderId { get; set; }
    public string ThumbnailPath { get; set; } = string.Empty;
    public string? ContentHash { get; set; }
    public string? PerceptualHash { get; set; }
    public int Rating { get; set; }
    public bool IsDeletedFromCatalog { get; set; }
    public string? Notes { get; set; }
    public string? LastError { get; set; }

    public ICollection<ImageAssetCategory> ImageAssetCategories { get; set; } = new List<ImageAssetCategory>();
    public ICollection<ImageAssetTag> ImageAssetTags { get; set; } = new List<ImageAssetTag>();
    public ICollection<ImageAssetCollection> ImageAssetCollections { get; set; } = new List<ImageAssetCollection>();
}
