namespace Quaviren.Desktops.Grid.Configuration;

/// <summary>
/// What the grid imposes on its desktops - for every position up to capacity, the saved
/// entry when there is one, otherwise the live desktop's own name and picture, otherwise
/// an empty entry. Kept as a pure function over plain inputs.
/// </summary>
internal sealed class GridConfigurationToImpose
{
    public IReadOnlyList<ConfiguredDesktop> Desktops { get; }

    private GridConfigurationToImpose(IReadOnlyList<ConfiguredDesktop> desktops) => Desktops = desktops;

    /// <summary>
    /// Example: capacity 4, two saved, three live gives saved 0 and 1, live 2, and an empty entry
    /// at 3. Positions past capacity are dropped from both lists.
    /// </summary>
    public static GridConfigurationToImpose For(int capacity,
                                                IReadOnlyList<ConfiguredDesktop> saved,
                                                IReadOnlyList<ObservedDesktop> live) =>
        new GridConfigurationToImpose(
            Enumerable.Range(0, capacity).Select(
                position => position < saved.Count ? saved[position] :
                            position < live.Count ? new ConfiguredDesktop(live[position].Name, live[position].Wallpaper) :
                            new ConfiguredDesktop("", null)).ToList());
}
