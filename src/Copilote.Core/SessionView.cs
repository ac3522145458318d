/*
 * A record that bundles one snapshot of a copilot session's state, with radio and facilities data
 * set through init properties outside the constructor.
 */
namespace Copilote.Core;

public sealed record SessionView(
    string Simulator,
    string Status,
    bool Fresh,
    AircraftState? Aircraft,
    string Phase,
    ChecklistView[] Checklist,
    int OutstandingEarlier,
    string Phrase,
    string Panel,
    bool Visible,
    bool Listening,
    string Feedback,
    FlightPlan? Plan,
    int ActiveWaypoint,
    double? DistanceNm,
    double? BearingDegrees,
    string? LogPath,
    string? LogError)
{
    /// <summary>
    /// Unless an initializer sets Radio, it holds an "Indisponible" view with three null fields and
    /// an empty station list.
    /// </summary>
    public RadioView Radio { get; init; } = new("Indisponible", null, null, null, Array.Empty<NearbyStation>());

    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string FacilitiesStatus { get; init; } = "";
}
