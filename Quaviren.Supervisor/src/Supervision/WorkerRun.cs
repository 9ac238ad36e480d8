/*
 * Pairs how a worker run ended with how long it lasted.
 */
namespace Quaviren.Supervisor.Supervision;

/// <summary>
/// As a record struct, two runs are equal when both fields match.
/// </summary>
internal readonly record struct WorkerRun(WorkerOutcome Outcome, TimeSpan RanFor);
