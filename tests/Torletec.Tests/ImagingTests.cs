/*
 * Tests ThumbnailService directly on images drawn into a temporary folder, which Dispose deletes
 * with everything in it. The tests cover thumbnail generation and deletion, reading dimensions,
 * the content hash that matches only identical bytes, and the 16-hex-digit perceptual hash with
 * its bit distance. They also check that unreadable or missing input gives a failed result or null
 * instead of an exception.
 */
using SkiaSharp;
using Torletec.Imaging.Services;

namespace Torletec.Tests;

public class ImagingTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torletec-imaging-").FullName;
    private readonly ThumbnailService _service = new();

    public void Dispose() => Directory.Delete(_root, true);

    private string PathOf(string name) => Path.Combine(_root, name);

    [Fact]
    public async Task Thumbnail_is_a_decodable_image_within_the_size_and_reports_the_source_dimensions()
    {
        // An 800x400 source fitted into 200 keeps its 2:1 ratio and becomes 200x100. The result
        // reports the source's size, not the thumbnail's.
        var source = Images.Draw(PathOf("wide.png"), seed: 1, width: 800, height: 400);

        var result = await _service.GenerateAsync(source, 200);

        Assert.True(result.Success, result.Error);
        Assert.Equal((800, 400), (result.Width, result.Height));
        // Thumbnails are written under Torletec/thumbnails in the test data home, not next to the
        // source.
        Assert.StartsWith(Path.Combine(TestAppBuilder.DataHome, "Torletec", "thumbnails"), result.ThumbnailPath);
        using (var thumbnail = SKBitmap.Decode(result.ThumbnailPath))
        {
            Assert.Equal((200, 100), (thumbnail.Width, thumbnail.Height));
        }

        // The thumbnail is deleted by naming its source file, not the thumbnail path.
        _service.DeleteThumbnail(source);
        Assert.False(File.Exists(result.ThumbnailPath));
    }

    [Fact]
    public async Task Dimensions_are_read_from_png_and_jpeg_and_a_text_file_has_none()
    {
        // Images drawn without a size are 320x240. A text file and a missing file both give null
        // instead of throwing.
        Assert.Equal((320, 240), await _service.GetDimensionsAsync(Images.Draw(PathOf("a.png"), 2)));
        Assert.Equal((64, 48), await _service.GetDimensionsAsync(Images.Draw(PathOf("b.jpg"), 3, 64, 48)));
        File.WriteAllText(PathOf("notes.txt"), "not an image");
        Assert.Null(await _service.GetDimensionsAsync(PathOf("notes.txt")));
        Assert.Null(await _service.GetDimensionsAsync(PathOf("missing.png")));
    }

    [Fact]
    public async Task Same_bytes_share_a_content_hash_and_a_resized_or_reencoded_copy_is_perceptually_close()
    {
        var original = Images.Draw(PathOf("original.png"), seed: 4);
        File.Copy(original, PathOf("copy.png"));
        var smaller = Images.Resize(original, PathOf("smaller.png"), 0.5);
        // A full-size re-encode to .jpg changes the bytes, so its content hash differs from the
        // original's, while its perceptual hash stays close.
        var jpeg = Images.Resize(original, PathOf("reencoded.jpg"), 1.0);
        var other = Images.Draw(PathOf("other.png"), seed: 5);

        Assert.Equal(await _service.ComputeContentHashAsync(original), await _service.ComputeContentHashAsync(PathOf("copy.png")));
        Assert.NotEqual(await _service.ComputeContentHashAsync(original), await _service.ComputeContentHashAsync(jpeg));

        var hash = (await _service.ComputePerceptualHashAsync(original))!;
        Assert.Matches("^[0-9a-f]{16}$", hash);
        // The distance counts differing bits out of 64; here 0 to 5 counts as the same picture and
        // more than 5 as a different one.
        Assert.InRange(_service.GetHashDistance(hash, (await _service.ComputePerceptualHashAsync(smaller))!), 0, 5);
        Assert.InRange(_service.GetHashDistance(hash, (await _service.ComputePerceptualHashAsync(jpeg))!), 0, 5);
        Assert.True(_service.GetHashDistance(hash, (await _service.ComputePerceptualHashAsync(other))!) > 5);
    }

    [Fact]
    public async Task Unreadable_input_gives_a_failed_result_or_null_and_no_throw()
    {
        var corrupt = PathOf("corrupt.jpg");
        // A few bytes in a .jpg file that cannot be decoded as an image.
        File.WriteAllBytes(corrupt, [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3]);

        var result = await _service.GenerateAsync(corrupt);

        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.Error));
        Assert.Null(await _service.ComputePerceptualHashAsync(corrupt));
        Assert.Null(await _service.ComputeContentHashAsync(PathOf("missing.png")));
        // A hash that is not valid hex gives 64, the largest possible distance, so it is never
        // close to anything.
        Assert.Equal(64, _service.GetHashDistance("not hex", "0000000000000000"));
    }
}
