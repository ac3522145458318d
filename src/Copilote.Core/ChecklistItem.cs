/*
 * Describes one checklist step for a flight phase; Check decides from an AircraftState whether it
 * holds.
 */
namespace Copilote.Core;

public sealed record ChecklistItem(
    string Id,
    FlightPhase Phase,
    string Label,
    string Callout,
    Func<AircraftState, bool> Check);
