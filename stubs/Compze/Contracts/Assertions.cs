// Stand-in for the Compze library's contracts (not served): written from this tree's calls.
using System.Runtime.CompilerServices;

namespace Compze.Contracts;

/// <summary>Checks a condition captured by <see cref="PipeAssert._assert{T}(T, string)"/>.</summary>
public static class TAssertions
{
    /// <summary>Throws <see cref="AssertionFailedException"/> naming the expression unless it evaluated to true.</summary>
    public static void True(Asserted<bool> assertion)
    {
        if (!assertion.Value) throw new AssertionFailedException($"Assertion failed: {assertion.ExpressionText}");
    }
}

public static class TAssert
{
    /// <summary>Throws <see cref="AssertionFailedException"/> unless <paramref name="condition"/> holds.</summary>
    public static void True(bool condition, [CallerArgumentExpression(nameof(condition))] string expressionText = "")
    {
        if (!condition) throw new AssertionFailedException($"Assertion failed: {expressionText}");
    }
}

public static class Assert
{
    /// <summary>Throws <see cref="AssertionFailedException"/> unless <paramref name="condition"/> holds.</summary>
    public static void True(bool condition, [CallerArgumentExpression(nameof(condition))] string expressionText = "")
    {
        if (!condition) throw new AssertionFailedException($"Assertion failed: {expressionText}");
    }
}

public static class Checked
{
    /// <summary>Throws <see cref="AssertionFailedException"/> unless <paramref name="condition"/> holds.</summary>
    public static void True(bool condition, [CallerArgumentExpression(nameof(condition))] string expressionText = "")
    {
        if (!condition) throw new AssertionFailedException($"Check failed: {expressionText}");
    }
}

public static class Guard
{
    /// <summary>Throws <see cref="AssertionFailedException"/> unless the postcondition holds.</summary>
    public static void Postcondition(bool condition, [CallerArgumentExpression(nameof(condition))] string expressionText = "")
    {
        if (!condition) throw new AssertionFailedException($"Postcondition failed: {expressionText}");
    }
}
