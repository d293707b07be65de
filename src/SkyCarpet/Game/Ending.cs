using System.Text.Json.Serialization;
using SkyCarpet.Game;
using SkyCarpet.Audio;
using BravoTra.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Text.Json;

namespace SkyCarpet.Game;

[JsonConverter(typeof(JsonStringEnumConverter<Ending>))]
public enum Ending
{
    Delivered,
    GaveAway,
}
