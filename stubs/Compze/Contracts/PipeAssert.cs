// Stand-in for the Compze library's contracts (not served): written from this tree's calls.
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Compze.Contracts;

/// <summary>
/// Assertions that sit inside an expression: <c>value._assert().NotNull()</c> checks and passes the value
/// on, and <c>TAssertions.True(PipeAssert._assert(condition, "condition text"))</c> checks a condition.
/// </summary>
public static class PipeAssert
{
    /// <summary>Captures <paramref name="value"/> with the text of the expression that produced it.</summary>
    public static Asserted<T> _assert<T>(this T value, [CallerArgumentExpression(nameof(value))] string expressionText = "") =>
        new(value, expressionText);

    /// <summary>Throws <see cref="AssertionFailedException"/> unless <paramref name="condition"/> holds.</summary>
    public static void True(bool condition, [CallerArgumentExpression(nameof(condition))] string expressionText = "")
    {
        if (!condition) throw new AssertionFailedException($"Assertion failed: {expressionText}");
    }
}

/// <summary>A value under assertion, with the source text of the expression that produced it.</summary>
public readonly struct Asserted<T>(T value, string expressionText)
{
    public T Value { get; } = value;

    public string ExpressionText { get; } = expressionText;

    /// <summary>Returns the value, or throws <see cref="AssertionFailedException"/> when it is null.</summary>
    [return: NotNull]
    public T NotNull()
    {
        if (Value is null) throw new AssertionFailedException($"Assertion failed: {ExpressionText} is null");
        return Value;
    }
}
