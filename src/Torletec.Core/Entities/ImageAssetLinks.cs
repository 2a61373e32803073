namespace Torletec.Core.Entities;

public class ImageAssetCategory
{
    public int ImageAssetId { get; set; }
    public int CategoryId { get; set; }
}

public class ImageAssetTag
{
    public int ImageAssetId { get; set; }
    public int TagId { get; set; }
}

public class ImageAssetCollection
{
    public int ImageAssetId { get; set; }
    public int CollectionId { get; set; }
}
