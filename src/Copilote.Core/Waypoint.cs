/*
 * A named geographic point given by latitude and longitude, as an immutable value record.
 */
namespace Copilote.Core;

public sealed record Waypoint(string Name, double Latitude, double Longitude);
