/*
 * Exposes an image asset for binding and loads its bitmaps lazily: a thumbnail decoded to 256
 * pixels wide and the full image, each kept in an observable property. UpdateRating writes the
 * entity and then notifies the derived properties.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Torletec.Core.Enums;

namespace Torletec.App.ViewModels;

public partial class ImageViewModel : ObservableObject
{
    private readonly Torletec.Core.Entities.ImageAsset _asset;

    public ImageViewModel(Torletec.Core.Entities.ImageAsset asset)
    {
        _asset = asset;
    }

    public int Id => _asset.Id;
    public string FilePath => _asset.FilePath;
    public string FileName => _asset.FileName;
    public string Extension => _asset.Extension;
    public long FileSize => _asset.FileSize;
    public int Width => _asset.Width;
    public int Height => _asset.Height;
    public ImageAssetStatus Status => _asset.Status;
    public int Rating => _asset.Rating;
    /// <summary>
    /// A rating of 4 or more counts as a favorite, so 3 does not.
    /// </summary>
    public bool IsFavorite => Rating >= 4;

    public string Dimensions => $"{Width} x {Height}";

    public string FileSizeFormatted
    {
        get
        {
            // Uses 1024-based units with one decimal place: 512 gives "512 B", 1536 gives "1.5 KB"
            // and 3,145,728 gives "3.0 MB".
            if (FileSize < 1024) return $"{FileSize} B";
            if (FileSize < 1024 * 1024) return $"{FileSize / 1024.0:F1} KB";
            return $"{FileSize / (1024.0 * 1024):F1} MB";
        }
    }

    [ObservableProperty]
    private Bitmap? _thumbnailBitmap;

    [ObservableProperty]
    private Bitmap? _fullImageBitmap;

    [ObservableProperty]
    private bool _isSelected;

    public string ThumbnailPath => _asset.ThumbnailPath;

    public async Task LoadThumbnailAsync()
    {
        // Returns early while a thumbnail is held, so repeated calls don't decode again.
        // ClearThumbnail makes a reload possible.
        if (ThumbnailBitmap != null)
            return;

        var path = _asset.ThumbnailPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return;

        try
        {
            await using var stream = File.OpenRead(path);
            // Decoding runs on the thread pool while the stream stays open until the await ends.
            // Any failure leaves ThumbnailBitmap null.
            ThumbnailBitmap = await Task.Run(() =>
                Bitmap.DecodeToWidth(stream, 256, BitmapInterpolationMode.HighQuality));
        }
        catch
        {
            // Could not load thumbnail
        }
    }

    public void ClearThumbnail()
    {
        // Disposes the bitmap before dropping the reference so its resources are released.
        ThumbnailBitmap?.Dispose();
        ThumbnailBitmap = null;
    }

    public async Task LoadFullImageAsync()
    {
        if (FullImageBitmap != null)
            return;

        if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
            return;

        try
        {
            // Load the actual image file, not the thumbnail
            await using var stream = File.OpenRead(FilePath);
            // Decodes at full resolution, unlike the thumbnail, and a failure leaves
            // FullImageBitmap null.
            FullImageBitmap = await Task.Run(() => new Bitmap(stream));
        }
        catch
        {
            // Could not load image
        }
    }

    /// <summary>
    /// Gets the underlying entity (for persistence operations).
    /// </summary>
    public Torletec.Core.Entities.ImageAsset GetEntity() => _asset;

    /// <summary>
    /// Updates the rating and notifies bindings.
    /// </summary>
    public void UpdateRating(int rating)
    {
        _asset.Rating = rating;
        // Both properties read the entity directly and have no backing field, so each needs its
        // own notification.
        OnPropertyChanged(nameof(Rating));
        OnPropertyChanged(nameof(IsFavorite));
    }
}
