namespace Torletec.Core.Models;

public class ThumbnailResult
{
    public bool Success { get; init; }
    public string ThumbnailPath { get; init; } = string.Empty;
    public string? Error { get; init; }
    /// <summary>Dimensions of the source image, when it could be read.</summary>
    public int? Width { get; init; }
    public int? Height { get; init; }
}
