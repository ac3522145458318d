/*
 * Runs a checklist-training session against a simulator adapter. Each Tick polls the adapter,
 * confirms a detected flight phase only after three fresh samples agree, and journals connection
 * changes, phase changes and throttled telemetry. Normalized voice commands either change the
 * panel, visibility or listening state, or validate the current phase's next checklist item
 * against live aircraft state. View assembles a display snapshot from the same fields. Tick,
 * Command, SetPlan, DemoAction, View and Dispose all take the same lock around the shared state.
 */
using System.Text.Json;
namespace Copilote.Core;
public sealed class Session : IDisposable
{
    /// <summary>
    /// Order matters. Command validates the first uncompleted item of the current phase, so items
    /// within a phase must be confirmed in array order. Each predicate must hold on fresh telemetry
    /// before an item can be completed.
    /// </summary>
    public static readonly ChecklistItem[] Profile = [
        new("brake-start", FlightPhase.BeforeStart, "Frein de parking — serré", "frein de parking serré", s=>s.ParkingBrake),
        new("battery", FlightPhase.BeforeStart, "Batterie — marche", "batterie marche", s=>s.Battery),
        new("avionics-off", FlightPhase.BeforeStart, "Avionique — arrêt", "avionique arrêt", s=>!s.Avionics),
        new("engine", FlightPhase.BeforeTaxi, "Moteur — en marche", "moteur en marche", s=>s.EngineRunning),
        new("avionics-on", FlightPhase.BeforeTaxi, "Avionique — marche", "avionique marche", s=>s.Avionics),
        new("brake-taxi", FlightPhase.Taxi, "Frein de parking — desserré", "frein de parking desserré", s=>!s.ParkingBrake),
        new("climb-engine", FlightPhase.Climb, "Moteur — en marche", "moteur en marche", s=>s.EngineRunning),
        new("cruise-avionics", FlightPhase.Cruise, "Avionique — marche", "avionique marche", s=>s.Avionics),
        new("approach-engine", FlightPhase.Approach, "Moteur — en marche", "moteur en marche", s=>s.EngineRunning),
        new("land-brake", FlightPhase.AfterLanding, "À l'arrêt : frein de parking — serré", "frein de parking serré", s=>s.ParkingBrake && s.GroundSpeedKnots < 1),
        new("stop-avionics", FlightPhase.Shutdown, "Avionique — arrêt", "avionique arrêt", s=>!s.Avionics),
        new("stop-battery", FlightPhase.Shutdown, "Batterie — arrêt", "batterie arrêt", s=>!s.Battery)
    ];
    /// <summary>
    /// Combines the fixed command words with every callout and removes duplicates, so "moteur en
    /// marche", used by three items, appears once. The array is rebuilt on every read.
    /// </summary>
    public static string[] Vocabulary =>
        new[] {"phrase","phase","phraséo", "checklist","plan de vol","masquer","afficher","silence","reprendre","valider","point suivant","nouvelle session"}
        .Concat(Profile.Select(i=>i.Callout)).Distinct().ToArray();
    readonly ISimulatorAdapter adapter; readonly SessionJournal journal; readonly object gate = new();
    readonly HashSet<string> completed = []; readonly HashSet<FlightPhase> visited = [FlightPhase.BeforeStart];
    /// <summary>
    /// The initial snapshot has no aircraft, so Fresh stays false until a poll returns aircraft
    /// state. The candidate field holds the phase being confirmed, not yet adopted.
    /// </summary>
    AdapterSnapshot snapshot = new("Aucun", "En attente", null); FlightPhase phase = FlightPhase.BeforeStart, candidate = FlightPhase.BeforeStart;
    /// <summary>
    /// The airborne and engineSeen flags are latched by Tick. Only "nouvelle session" clears them.
    /// </summary>
    int candidateSamples; DateTimeOffset lastSample, lastLog; bool airborne, engineSeen;
    string panel = "checklist", feedback = "Effectue l'action, puis lis la ligne pour valider."; bool visible = true, listening = true;
    FlightPlan plan = FlightPlan.Example; int waypoint;
    public Session(ISimulatorAdapter adapter, string logDirectory) { this.adapter = adapter; journal = new(logDirectory); journal.Write("session-start", new { adapter = adapter.Id, profile = "monomoteur-école-mvp", plan }); }
    /// <summary>
    /// Telemetry counts as fresh when it is at most 4 s old and at most 1 s in the future. For
    /// example, a 5 s old timestamp is stale, and View then hides the navigation data.
    /// </summary>
    bool Fresh(DateTimeOffset now) { var a = snapshot.Aircraft; return a is not null && now - a.Timestamp <= TimeSpan.FromSeconds(4) && a.Timestamp <= now.AddSeconds(1); }
    public void Tick(DateTimeOffset now)
    {
        lock (gate)
        {
            var next = adapter.Poll(now);
            // Logs only when the status or simulator name changes, not on every poll.
            if (next.Status != snapshot.Status || next.Simulator != snapshot.Simulator) journal.Write("connection", new { next.Simulator, next.Status });
            snapshot = next;
            // A repeated sample timestamp returns here, so the same sample is never counted twice
            // toward phase confirmation.
            if (!Fresh(now) || snapshot.Aircraft is not { } a || a.Timestamp == lastSample) return;
            lastSample = a.Timestamp; engineSeen |= a.EngineRunning; airborne |= !a.OnGround;
            var detected = DetectPhase(a);
            // Debounce: a new phase must be detected on three consecutive distinct samples. For
            // example, detecting Taxi, Taxi, Taxi switches the phase on the third sample, while
            // Taxi, BeforeTaxi restarts the count.
            if (detected != candidate) { candidate = detected; candidateSamples = 1; } else candidateSamples++;
            if (candidateSamples >= 3 && phase != candidate) { phase = candidate; visited.Add(phase); journal.Write("phase", phase.ToString()); }
            // Telemetry is written at most once every 2 s, however often Tick runs.
            if (now - lastLog >= TimeSpan.FromSeconds(2)) { journal.Write("telemetry", a); lastLog = now; }
        }
    }
    FlightPhase DetectPhase(AircraftState state)
    {
        // In flight: descending faster than 250 fpm below 2000 ft gives Approach. For example,
        // −400 fpm at 1500 ft is Approach, but −400 fpm at 3000 ft is Cruise.
        if (!state.OnGround) return state.VerticalSpeedFpm < -250 && state.HeightFeet < 2000 ? FlightPhase.Approach : state.VerticalSpeedFpm > 250 ? FlightPhase.Climb : FlightPhase.Cruise;
        if (!state.EngineRunning && engineSeen && state.GroundSpeedKnots < 1) return FlightPhase.Shutdown;
        // Once the aircraft has been airborne, any ground state without Shutdown conditions is
        // AfterLanding. Before that, speeds from 1 to 2 kt with the engine running still count as
        // BeforeTaxi.
        return airborne ? FlightPhase.AfterLanding : state.GroundSpeedKnots > 2 ? FlightPhase.Taxi : state.EngineRunning ? FlightPhase.BeforeTaxi : FlightPhase.BeforeStart;
    }
    public string Command(string text, DateTimeOffset now)
    {
        lock (gate)
        {
            // Empty input and input over 256 characters are rejected before normalizing or
            // journaling.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 256) return "Commande invalide.";
            var c = Words.Normalize(text); journal.Write("command", c);
            // While listening is paused, every command except "reprendre" is refused.
            if (!listening && c != "reprendre") return feedback = "Écoute en pause. Dis « reprendre ».";
            switch (c)
            {
                case "phrase" or "phase" or "phraseo": panel = "phrase"; visible = true; return feedback = "Suggestion d'entraînement affichée.";
                case "checklist": panel = "checklist"; visible = true; return feedback = "Checklist affichée.";
                case "plan de vol": panel = "plan"; visible = true; return feedback = "Plan de vol affiché.";
                case "masquer": visible = false; return feedback = "Panneau masqué. Dis « afficher ».";
                case "afficher": visible = true; return feedback = "Panneau affiché.";
                case "silence": listening = false; return feedback = "Écoute en pause ; « reprendre » reste actif.";
                case "reprendre": listening = true; return feedback = "Écoute active.";
                // The guard keeps the waypoint index within the plan. At the last point, the next
                // case answers instead.
                case "point suivant" when waypoint < plan.Waypoints.Length - 1: waypoint++; journal.Write("waypoint", waypoint); return feedback = "Point suivant sélectionné.";
                case "point suivant": return feedback = "Dernier point déjà sélectionné.";
                // Resets progress, phase tracking and the waypoint. The panel, visibility,
                // listening state and plan are kept.
                case "nouvelle session": completed.Clear(); visited.Clear(); visited.Add(FlightPhase.BeforeStart); airborne = false; engineSeen = false; phase = FlightPhase.BeforeStart; candidateSamples = 0; waypoint = 0; journal.Write("reset", "manuel"); return feedback = "Progression réinitialisée.";
            }
            // The current item is the earliest uncompleted one in Profile for this phase. If none
            // remains, it is null.
            var item = Profile.FirstOrDefault(i => i.Phase == phase && !completed.Contains(i.Id));
            // Apart from "valider", only the current item's callout is accepted. For example,
            // after brake-start, "batterie marche" is accepted but "avionique arrêt" is refused.
            if (c != "valider" && (item is null || c != Words.Normalize(item.Callout))) return feedback = "Commande inconnue ou lecture différente de l'item courant.";
            if (item is null) return feedback = "Checklist de cette phase terminée.";
            // Both the freshness check and the aircraft predicate must pass before the item is
            // recorded as completed.
            if (!Fresh(now)) return feedback = "Validation refusée : télémétrie absente ou périmée.";
            if (!item.Check(snapshot.Aircraft!)) return feedback = "Validation refusée : effectue d'abord l'action dans l'avion.";
            completed.Add(item.Id); journal.Write("checklist-complete", new { item.Id, Phase = phase, Aircraft = snapshot.Aircraft!.Timestamp });
            return feedback = "Validé : " + item.Label;
        }
    }
    public void SetPlan(string json)
    {
        // Parsing happens before the lock. If Parse throws, the plan and waypoint stay unchanged.
        var parsed = FlightPlan.Parse(json);
        lock (gate) { plan = parsed; waypoint = 0; journal.Write("flight-plan", plan); feedback = "Plan chargé."; }
    }
    /// <summary>
    /// Throws unless the session was built with a DemoAdapter.
    /// </summary>
    public void DemoAction(string action) { lock (gate) { if (adapter is not DemoAdapter d) throw new InvalidOperationException("Action réservée à la démonstration."); d.Apply(action); journal.Write("demo-action", action); } }
    public SessionView View(DateTimeOffset now)
    {
        lock (gate)
        {
            // Navigation is computed only on fresh data, which guarantees a non-null aircraft for
            // the ! operator.
            var fresh = Fresh(now); (double DistanceNm, double CourseDegrees)? nav = fresh ? Navigation.To(snapshot.Aircraft!, plan.Waypoints[waypoint]) : null;
            // The list shows the current phase's items with their live check and done flags. The
            // count gives items left uncompleted in visited phases other than the current one.
            return new SessionView(snapshot.Simulator, snapshot.Status, fresh, snapshot.Aircraft, PhaseLabel(phase),
                Profile.Where(i=>i.Phase==phase).Select(i=>new ChecklistView(i.Id,i.Label,i.Callout, fresh && i.Check(snapshot.Aircraft!), completed.Contains(i.Id))).ToArray(),
                Profile.Count(i=>visited.Contains(i.Phase) && i.Phase!=phase && !completed.Contains(i.Id)), Phrase(), panel, visible, listening, feedback, plan, waypoint,
                nav?.DistanceNm, nav?.CourseDegrees, journal.Path, journal.Error)
            {
                Radio = RadioRouting.Resolve(snapshot.Aircraft, snapshot.Stations, now),
                FacilitiesStatus = snapshot.FacilitiesStatus
            };
        }
    }
    /// <summary>
    /// The default arm also covers Shutdown.
    /// </summary>
    public static string PhaseLabel(FlightPhase phase) => phase switch
    {
        FlightPhase.BeforeStart => "Avant démarrage", FlightPhase.BeforeTaxi => "Avant roulage", FlightPhase.Taxi => "Roulage", FlightPhase.Climb => "Montée",
        FlightPhase.Cruise => "Croisière", FlightPhase.Approach => "Approche", FlightPhase.AfterLanding => "Après atterrissage", _ => "Arrêt moteur"
    };
    /// <summary>
    /// Builds the suggested radio phrase for the current phase from the loaded plan's fields.
    /// </summary>
    string Phrase() => phase switch
    {
        FlightPhase.BeforeStart => $"{plan.Station}, {plan.Callsign}, Cessna 172 au parking, VFR à destination de {plan.Destination}, information {plan.Atis}, demandons les instructions de départ.",
        FlightPhase.BeforeTaxi => $"{plan.Station}, {plan.Callsign}, demandons roulage pour un départ VFR vers {plan.Destination}.",
        FlightPhase.Taxi => $"Exercice — après réception de cette instruction uniquement : Roulons point d'attente piste {plan.Runway} via {plan.Taxiway}, {plan.Callsign}.",
        FlightPhase.Climb => plan.Callsign + ", en montée, à destination de " + plan.Destination + ".",
        FlightPhase.Cruise => plan.Callsign + ", demandons une information de trafic.",
        FlightPhase.Approach => plan.Callsign + ", à destination de " + plan.Destination + ", demandons les paramètres et instructions d'intégration.",
        FlightPhase.AfterLanding => "Après avoir dégagé la piste : " + plan.Callsign + ", piste dégagée, demandons roulage parking.",
        _ => plan.Callsign + ", au parking, quittons la fréquence, au revoir."
    };
    /// <summary>
    /// The journal is disposed last, so session-end is written before it closes.
    /// </summary>
    public void Dispose() { lock (gate) { journal.Write("session-end", new { Completed = completed.Count }); adapter.Dispose(); journal.Dispose(); } }
}
