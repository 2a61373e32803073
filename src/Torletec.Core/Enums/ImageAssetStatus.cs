namespace Torletec.Core.Enums;

public enum ImageAssetStatus
{
    Indexed,
    Unreviewed
}
