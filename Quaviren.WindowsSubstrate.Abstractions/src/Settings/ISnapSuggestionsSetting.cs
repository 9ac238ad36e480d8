/*
 * Reads and toggles the snap suggestions setting through IsOn and SetIsOn.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.Settings;

public interface ISnapSuggestionsSetting
{
    bool IsOn { get; }

    void SetIsOn(bool on);
}
