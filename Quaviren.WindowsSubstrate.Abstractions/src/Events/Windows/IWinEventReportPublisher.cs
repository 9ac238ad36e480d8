/*
 * Disposable publisher of window event reports that can also be shut down explicitly.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.Events.Windows;

public interface IWinEventReportPublisher : IDisposable
{
    void Shutdown();
}
