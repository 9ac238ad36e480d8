namespace Quaviren.Updating;

/// <summary>
/// The staged update's marker (pending.json): the version the staged package carries.
/// </summary>
public sealed record PendingUpdate(QuavirenVersion Version);
