/*
 * Produces fictional aircraft data through the simulator adapter interface when no simulator is
 * attached. Apply toggles flags or overwrites the held state with a preset flight phase. Each
 * later Poll stamps that state with the poll time, builds the radio from the tuned flag and the
 * battery and avionics switches, and returns it with two fixed demo stations. Toggling disconnect
 * makes Poll return no aircraft state until it is toggled again.
 */
namespace Copilote.Core;

public sealed class DemoAdapter : ISimulatorAdapter
{
    private static readonly RadioStation[] Stations =
    [
        new("DEMO-TWR", "DEMO", "Tour école fictive", "TWR", 118.005, 44.8283, -0.7156, "DÉMO — fréquence fictive"),
        new("DEMO-GND", "DEMO", "Sol école fictif", "GND", 121.705, 44.8283, -0.7156, "DÉMO — fréquence fictive")
    ];

    /// <summary>
    /// While true, Poll returns a null state and does nothing else; Apply still changes state, so
    /// its effects show after reconnecting.
    /// </summary>
    private bool disconnected;
    /// <summary>
    /// Chooses the radio's first frequency: 118.005, the demo tower, when true, and 121.5
    /// otherwise.
    /// </summary>
    private bool tuned;

    /// <summary>
    /// The MinValue timestamp never leaves the class, because Poll replaces it with the poll time.
    /// </summary>
    private AircraftState state = new(DateTimeOffset.MinValue, 44.8283, -0.7156, 160, 0, 0, 230, 0, true, false, false, false, true);
    public string Id => "demo";

    public AdapterSnapshot Poll(DateTimeOffset now)
    {
        if (disconnected) return new AdapterSnapshot("DÉMONSTRATION", "Déconnexion simulée", null);
        const string simulator = "DÉMONSTRATION";
        const string status = "Données fictives — aucun simulateur connecté";

        var current = state with { Timestamp = now };
        // Both switches are needed: battery on with avionics off gives powered false.
        var powered = current.Battery && current.Avionics;
        current = current with { Radio = new AircraftRadio(now, tuned ? 118.005 : 121.5, 121.705, 118.005, 121.5, 1, powered, powered) };

        return new AdapterSnapshot(simulator, status, current) { Stations = Stations, FacilitiesStatus = "Fréquences de démonstration fictives" };
    }

    public void Apply(string action)
    {
        switch (action)
        {
            case "radio": tuned = !tuned; break;
            case "battery": state = state with { Battery = !state.Battery }; break;
            case "avionics": state = state with { Avionics = !state.Avionics }; break;
            case "engine": state = state with { EngineRunning = !state.EngineRunning }; break;
            case "brake": state = state with { ParkingBrake = !state.ParkingBrake }; break;
            // Phase presets overwrite only the listed fields; climb, for example, keeps the
            // latitude and longitude set by earlier actions.
            case "taxi": state = state with { OnGround = true, GroundSpeedKnots = 12, ParkingBrake = false, VerticalSpeedFpm = 0 }; break;
            case "climb": state = state with { OnGround = false, GroundSpeedKnots = 80, HeightFeet = 800, AltitudeFeet = 960, VerticalSpeedFpm = 700 }; break;
            case "cruise": state = state with { OnGround = false, GroundSpeedKnots = 105, HeightFeet = 3300, AltitudeFeet = 3500, VerticalSpeedFpm = 0, Latitude = 44.25, Longitude = 0.4 }; break;
            case "approach": state = state with { OnGround = false, GroundSpeedKnots = 75, HeightFeet = 1200, AltitudeFeet = 1500, VerticalSpeedFpm = -500 }; break;
            case "land": state = state with { OnGround = true, GroundSpeedKnots = 0, HeightFeet = 0, VerticalSpeedFpm = 0, Latitude = 43.6293, Longitude = 1.3638 }; break;
            case "disconnect": disconnected = !disconnected; break;
            // Any other name, including a different letter case, throws and leaves state
            // unchanged.
            default: throw new ArgumentException("Action de démonstration inconnue.");
        }
    }

    public void Dispose()
    {
    }
}
