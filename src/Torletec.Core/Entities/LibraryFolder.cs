namespace Torletec.Core.Entities;

public class LibraryFolder
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public bool IncludeSubfolders { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastScanAt { get; set; }
}
