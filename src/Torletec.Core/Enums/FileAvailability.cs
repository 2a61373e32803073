namespace Torletec.Core.Enums;

public enum FileAvailability
{
    Available,
    Missing,
    Deleted,
    MovedToTrash
}
