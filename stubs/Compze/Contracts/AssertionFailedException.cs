// Stand-in for the Compze library's contracts (not served): written from this tree's calls.
namespace Compze.Contracts;

/// <summary>Thrown when an assertion, check, guard or postcondition does not hold.</summary>
public sealed class AssertionFailedException(string message) : Exception(message);
