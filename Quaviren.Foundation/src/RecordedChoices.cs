using System.Text.Json;

namespace Quaviren.Foundation;

/// <summary>
/// Choices the user made, kept per user as a small JSON file in <see cref="UserData.Folder"/>: read once, when
/// created, and written through on every change, so a change holds from the next start of any Quaviren process.
/// A user who never chose gets a new <typeparamref name="TChoices"/>, the defaults.
/// </summary>
internal sealed class RecordedChoices<TChoices> where TChoices : class, new()
{
    private readonly string _file;
    private readonly Lock _gate = new();
    private TChoices _choices;

    public RecordedChoices(string fileName)
    {
        _file = Path.Combine(UserData.Folder, fileName);
        // A malformed file throws rather than silently reverting the user's choices to the defaults.
        _choices = File.Exists(_file)
            ? JsonSerializer.Deserialize<TChoices>(File.ReadAllText(_file)) ?? throw new JsonException($"{_file} holds no choices.")
            : new TChoices();
    }

    public T Read<T>(Func<TChoices, T> read)
    {
        lock (_gate) return read(_choices);
    }

    public void Change(Func<TChoices, TChoices> change)
    {
        lock (_gate)
        {
            var changed = change(_choices);
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(changed));
            _choices = changed;
        }
    }
}
