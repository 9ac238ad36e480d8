/*
 * Tells whether a foreground full-screen experience currently owns the screen.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.ShellState;

public interface IForegroundFullScreenExperience
{
    bool OwnsTheScreen { get; }
}
