/*
 * Bundles one simulator reading: aircraft state, nearby radio stations, and a facilities status
 * string.
 */
namespace Copilote.Core;

public sealed record AdapterSnapshot(string Simulator, string Status, AircraftState Aircraft)
{
    public RadioStation[] Stations { get; init; } = [];
    /// <summary>
    /// Defaults apply unless set at creation.
    /// </summary>
    public string FacilitiesStatus { get; init; } = "Fréquences indisponibles";
}
