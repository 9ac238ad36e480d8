/*
 * A disposable object that exposes one composition visual to place in a tree.
 */
namespace Quaviren.Composition.Mirrors.Windows;

using System;
using Vortice.DirectComposition;

internal interface IWindowMirrorVisual : IDisposable
{
    IDCompositionVisual Visual { get; }
}
