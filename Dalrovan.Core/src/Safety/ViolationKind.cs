namespace Dalrovan.Core.Safety;

/// <summary>Why the safety validator refused a path.</summary>
public enum ViolationKind
{
    InvalidPath, Missing, ProtectedSystemLocation, ProtectedUserData, ContainerFolder,
    OutsideApprovedLocations, UserExcluded, SystemFile, Link, CloudOnly,
}
