using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quaviren.Updating;

/// <summary>
/// A <see cref="QuavirenVersion"/> is stored as its text, so "1.2.0" stays "1.2.0" on a round trip.
/// </summary>
public sealed class QuavirenVersionJsonConverter : JsonConverter<QuavirenVersion>
{
    public override QuavirenVersion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        new(reader.GetString() ?? throw new JsonException("A version must be a string."));

    public override void Write(Utf8JsonWriter writer, QuavirenVersion value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Text);
}
