namespace Quaviren.Composition.DeviceAdapters;

using System;

/// <summary>
/// A visual tree's attachment to a window. Disposing it detaches the tree from the window; the tree
/// itself stays with its owner.
/// </summary>
internal interface IVisualTreeWindowBinding : IDisposable;
