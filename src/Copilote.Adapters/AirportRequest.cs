/*
 * Immutable record pairing a request number with identifier, region and coordinates.
 */
namespace Copilote.Adapters;

/// <summary>
/// Records compare by value, so equality checks all five fields.
/// </summary>
public sealed record AirportRequest(
    uint Request,
    string Ident,
    string Region,
    double Latitude,
    double Longitude);
