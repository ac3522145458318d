/*
 * Bundles a status string, the cockpit radio, the nearest tower, the tuned station and nearby
 * stations.
 */
namespace Copilote.Core;

public sealed record RadioView(
    string Status,
    AircraftRadio Cockpit,
    NearbyStation NearestTower,
    NearbyStation Tuned,
    NearbyStation[] Nearby);
