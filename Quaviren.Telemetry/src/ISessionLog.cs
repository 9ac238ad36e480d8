/*
 * Exposes a session log's current file name and a way to flush it.
 */
namespace Quaviren.Telemetry;

public interface ISessionLog
{
    string CurrentFile { get; }

    void Flush();
}
