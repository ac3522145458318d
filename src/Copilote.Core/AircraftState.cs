/*
 * Immutable aircraft snapshot taken at one timestamp: position, motion, and on/off system states.
 */
using System;

namespace Copilote.Core;

public sealed record AircraftState(
    DateTimeOffset Timestamp,
    double Latitude,
    double Longitude,
    double AltitudeFeet,
    double HeightFeet,
    double GroundSpeedKnots,
    double HeadingDegrees,
    double VerticalSpeedFpm,
    bool OnGround,
    bool Battery,
    bool Avionics,
    bool EngineRunning,
    bool ParkingBrake)
{
    /// <summary>
    /// Radio is set with an initializer, apart from the positional constructor.
    /// </summary>
    public AircraftRadio Radio { get; init; }
}
