using System;

namespace Quaviren.Desktops;

/// <summary>Combination of desktop's number and name.</summary>
public sealed record DesktopLabel(int Number, string Name)
{
    /// <summary>Checks if there is a custom name assigned.</summary>
    public bool IsNamed => Name.Length > 0;

    /// <summary>Full caption combining the number and name with extra formatting.</summary>
    public string Caption => IsNamed ? $"{Number}  {Name}" : Number.ToString();

    /// <summary>Whether the caption of this label contains the specified string.</summary>
    public bool Matches(string query) => Caption.Contains(query, StringComparison.OrdinalIgnoreCase);
}
