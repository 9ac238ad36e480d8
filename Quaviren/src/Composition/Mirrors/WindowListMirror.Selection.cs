namespace Quaviren.Composition.Mirrors;

internal sealed partial class WindowListMirror
{
    private sealed partial class Selection
    {
        /// <summary>
        /// The same windows in the same order over the same region: showing it again would draw
        /// the same picture.
        /// </summary>
        public bool SamePictureAs(Selection other) =>
            _source == other._source && _include.SequenceEqual(other._include);
    }
}
