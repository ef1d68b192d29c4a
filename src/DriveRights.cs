namespace ExplorerNative;

/// <summary>What is permitted under one remote drive.</summary>
internal sealed record DriveRights(
    string DriveId,
    bool CanCopy,
    bool CanTrash,
    bool CanRename,
    bool CanMoveWithinDrive,
    bool CanMoveOutOfDrive,
    bool CanAddChildren
);
