using Torletec.Core.Models;

namespace Torletec.Core.Interfaces;

public interface IThumbnailService
{
    Task<(int Width, int Height)?> GetDimensionsAsync(string filePath);
    Task<ThumbnailResult> GenerateAsync(string filePath, int size = 256);
    Task<string?> ComputeContentHashAsync(string filePath);
    Task<string?> ComputePerceptualHashAsync(string filePath);
    int GetHashDistance(string hash1, string hash2);
    void DeleteThumbnail(string filePath);
}
