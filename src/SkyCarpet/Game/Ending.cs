/*
 * Ending is serialised to JSON by member name, not by number.
 */
using System.Text.Json.Serialization;

namespace SkyCarpet.Game;

[JsonConverter(typeof(JsonStringEnumConverter<Ending>))]
public enum Ending
{
    Delivered,
    GaveAway,
}
