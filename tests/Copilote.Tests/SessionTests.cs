using System.Text.Json;
using Copilote.Adapters;
using Copilote.Core;

namespace Copilote.Tests;

public sealed class SessionTests : IDisposable
{
    readonly string logs = Path.Combine(Path.GetTempPath(), "copilote-tests-" + Guid.NewGuid().ToString("N"));
    readonly DateTimeOffset t0 = new(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);
    readonly Session session;
    DateTimeOffset now;
    bool ended;

    public SessionTests() { session = new Session(AdapterFactory.Create("demo"), logs); now = t0; }

    public void Dispose() { if (!ended) session.Dispose(); Directory.Delete(logs, true); }

    /// One fresh sample a second, as the program's timer gives them.
    void Tick(int samples = 3) { for (var i = 0; i < samples; i++) session.Tick(now = now.AddSeconds(1)); }
    string Say(string text) => session.Command(text, now);

    [Fact]
    public void Journal_records_the_session_from_start_to_end()
    {
        Tick(); Say("frein de parking serré"); session.DemoAction("engine"); Tick(); Say("point suivant"); Say("nouvelle session");
        session.SetPlan(JsonSerializer.Serialize(FlightPlan.Example, FlightPlan.JsonOptions));
        var path = session.View(now).LogPath!;
        session.Dispose(); ended = true;
        var events = File.ReadAllLines(path).Select(l => JsonDocument.Parse(l).RootElement.GetProperty("type").GetString()).ToArray();
        Assert.StartsWith(logs, path);
        Assert.Equal("session-start", events[0]);
        Assert.Equal("session-end", events[^1]);
        foreach (var type in new[] { "connection", "phase", "telemetry", "command", "checklist-complete", "demo-action", "waypoint", "reset", "flight-plan" }) Assert.Contains(type, events);
    }

    [Fact]
    public void Journal_reports_a_directory_it_cannot_create()
    {
        var file = Path.Combine(logs, "file");
        Directory.CreateDirectory(logs); File.WriteAllText(file, "");
        using var blocked = new Session(new DemoAdapter(), Path.Combine(file, "logs"));
        Assert.NotEqual("", blocked.View(now).LogError);
    }

    [Fact]
    public void Phase_changes_after_three_fresh_samples_and_ignores_stale_ones()
    {
        session.DemoAction("engine");
        Tick(2);
        session.DemoAction("engine"); Tick(1); // one disagreeing sample restarts the count
        session.DemoAction("engine"); Tick(2);
        session.Tick(now); // the same sample again does not count
        Assert.Equal("Avant démarrage", session.View(now).Phase);
        Tick(1);
        Assert.Equal("Avant roulage", session.View(now).Phase);
        Assert.False(session.View(now.AddSeconds(5)).Fresh);
    }

    [Fact]
    public void Checklist_validates_in_order_only_what_the_aircraft_shows()
    {
        Assert.StartsWith("Validation refusée : télémétrie", Say("frein de parking serré"));
        Tick();
        Assert.StartsWith("Commande inconnue", Say("batterie marche"));
        Assert.Equal("Validé : Frein de parking — serré", Say("frein de parking serré"));
        Assert.StartsWith("Validation refusée : effectue", Say("batterie marche"));
        session.DemoAction("battery"); Tick(1);
        Assert.Equal("Validé : Batterie — marche", Say("Batterie, marche !"));
        Assert.Equal("Validé : Avionique — arrêt", Say("valider"));
        Assert.Equal("Checklist de cette phase terminée.", Say("valider"));
        session.DemoAction("engine"); Tick();
        session.DemoAction("taxi"); Tick();
        var view = session.View(now);
        Assert.Equal("Roulage", view.Phase);
        Assert.Equal(2, view.OutstandingEarlier);
        Assert.Equal([(true, false)], view.Checklist.Select(i => (i.Satisfied, i.Completed)));
    }

    [Fact]
    public void Panels_and_listening_follow_the_commands()
    {
        Say("Phraséo");
        Assert.Equal("phrase", session.View(now).Panel);
        Say("plan de vol"); Say("masquer");
        Assert.False(session.View(now).Visible);
        Say("afficher");
        Assert.Equal(("plan", true), (session.View(now).Panel, session.View(now).Visible));
        Say("silence");
        Assert.StartsWith("Écoute en pause", Say("checklist"));
        Assert.Equal("plan", session.View(now).Panel);
        Assert.Equal("Écoute active.", Say("reprendre"));
        Assert.True(session.View(now).Listening);
        Assert.StartsWith("Commande inconnue", Say("bonjour"));
        Assert.Equal("Commande invalide.", Say("  "));
    }

    [Fact]
    public void Flight_plan_loads_steps_and_keeps_the_old_plan_when_invalid()
    {
        var plan = FlightPlan.Example with { Callsign = "F-TEST", Runway = "09L", Waypoints = [new("A", 44.8283, -0.7156), new("B", 45.8283, -0.7156)] };
        session.SetPlan(JsonSerializer.Serialize(plan, FlightPlan.JsonOptions));
        foreach (var bad in new[] { plan with { Runway = "37" }, plan with { Departure = "lfbd" }, plan with { Waypoints = [new("A", 0, 0)] }, plan with { Waypoints = [new("A", 0, 0), new("B", 91, 0)] } })
            Assert.Throws<ArgumentException>(() => session.SetPlan(JsonSerializer.Serialize(bad, FlightPlan.JsonOptions)));
        Assert.ThrowsAny<JsonException>(() => session.SetPlan("{"));
        Assert.Throws<ArgumentException>(() => session.SetPlan("null"));
        Tick();
        Assert.Equal("F-TEST", session.View(now).Plan!.Callsign);
        Assert.Equal("Point suivant sélectionné.", Say("point suivant"));
        Assert.Equal("Dernier point déjà sélectionné.", Say("point suivant"));
        var view = session.View(now);
        Assert.Equal(1, view.ActiveWaypoint);
        Assert.Equal(60.0, view.DistanceNm!.Value, 0);
        Assert.Equal(0.0, view.BearingDegrees!.Value, 1);
    }

    [Fact]
    public void Phrase_follows_the_phase_and_the_plan()
    {
        Tick();
        Assert.Equal("Bordeaux Sol, F-GJPP, Cessna 172 au parking, VFR à destination de LFBO, information Alpha, demandons les instructions de départ.", session.View(now).Phrase);
        session.DemoAction("engine"); session.DemoAction("climb"); Tick();
        Assert.Equal("F-GJPP, en montée, à destination de LFBO.", session.View(now).Phrase);
    }

    [Fact]
    public void Radio_names_the_tower_and_the_tuned_station()
    {
        Tick();
        var radio = session.View(now).Radio;
        Assert.Equal("DEMO-TWR", radio.NearestTower.Station.Id);
        Assert.Equal("Sélectionne une COM alimentée en émission et réception", radio.Status);
        session.DemoAction("battery"); session.DemoAction("avionics");
        Tick(1);
        Assert.Equal("Aucun service ATC connu sur la fréquence active", session.View(now).Radio.Status);
        session.DemoAction("radio"); Tick(1);
        Assert.Equal("Tour école fictive — prêt pour ton appel", session.View(now).Radio.Status);
        var aircraft = session.View(now).Aircraft!;
        var stale = RadioRouting.Resolve(aircraft with { Radio = aircraft.Radio with { Timestamp = now.AddSeconds(-4) } }, radio.Nearby.Select(n => n.Station), now);
        Assert.Equal(("État radio absent ou périmé", "DEMO-TWR"), (stale.Status, stale.NearestTower.Station.Id));
        session.DemoAction("land"); Tick(1);
        Assert.Null(session.View(now).Radio.NearestTower);
    }

    [Fact]
    public void New_session_resets_the_progress()
    {
        Tick(); Say("frein de parking serré"); Say("point suivant");
        session.DemoAction("engine"); Tick();
        Assert.Equal("Progression réinitialisée.", Say("nouvelle session"));
        var view = session.View(now);
        Assert.Equal(("Avant démarrage", 0, 0), (view.Phase, view.ActiveWaypoint, view.OutstandingEarlier));
        Tick(2);
        Assert.Equal("Avant démarrage", session.View(now).Phase);
        Tick(1);
        Assert.Equal("Avant roulage", session.View(now).Phase);
        Assert.DoesNotContain(session.View(now).Checklist, i => i.Completed);
    }

    [Fact]
    public void Demo_actions_move_the_aircraft_and_only_on_the_demo_adapter()
    {
        session.DemoAction("approach"); Tick();
        Assert.Equal("Approche", session.View(now).Phase);
        session.DemoAction("land"); Tick();
        Assert.Equal("Après atterrissage", session.View(now).Phase);
        session.DemoAction("disconnect"); Tick(1);
        Assert.Equal(("Déconnexion simulée", false), (session.View(now).Status, session.View(now).Fresh));
        Assert.Throws<ArgumentException>(() => session.DemoAction("Radio"));
        using var other = new Session(AdapterFactory.Create("xplane12"), logs);
        Assert.Throws<InvalidOperationException>(() => other.DemoAction("radio"));
        Assert.DoesNotContain("demo-action", File.ReadAllLines(other.View(now).LogPath!));
    }
}
