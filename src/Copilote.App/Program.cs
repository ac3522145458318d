using System.Text.Json;
using Copilote.Adapters;
using Copilote.Core;

namespace Copilote.App;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        ISimulatorAdapter adapter;
        // An unknown mode ends the program with exit code 2, before any session or journal exists.
        try { adapter = AdapterFactory.Create(AdapterFactory.Mode(args)); }
        catch (ArgumentException ex) { Console.Error.WriteLine(ex.Message); return 2; }
        var running = SimulatorDetection.Running();
        Console.WriteLine(running.Length == 0 ? "Aucun simulateur en cours d'exécution." : "Simulateurs en cours d'exécution : " + string.Join(", ", running));
        var session = new Session(adapter, AdapterFactory.LogDirectory);
        var start = session.View(DateTimeOffset.UtcNow);
        Console.WriteLine(string.IsNullOrEmpty(start.LogError) ? "Journal : " + start.LogPath : "Journal indisponible : " + start.LogError);
        Console.WriteLine("Commandes : " + string.Join(", ", Session.Vocabulary) + ", demo <action>, plan <fichier.json>");
        // The first tick runs at once, then every 250 ms on a pool thread; the session lock keeps
        // ticks apart from typed commands.
        var timer = new Timer(_ => session.Tick(DateTimeOffset.UtcNow), null, 0, 250);
        // The loop ends at end of input, when ReadLine returns null.
        while (Console.ReadLine() is { } line)
        {
            try
            {
                // Prefixes match case-sensitively. "plan de vol" also starts with "plan ", so the
                // normalized check sends it to Command as the panel command rather than reading it
                // as a file name.
                if (line.StartsWith("demo ")) session.DemoAction(line[5..].Trim());
                else if (line.StartsWith("plan ") && Words.Normalize(line) != "plan de vol") session.SetPlan(File.ReadAllText(line[5..].Trim()));
                else Console.WriteLine(session.Command(line, DateTimeOffset.UtcNow));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException or IOException) { Console.WriteLine(ex.Message); }
            // The view is printed after every input line, errors included.
            Print(session.View(DateTimeOffset.UtcNow));
        }
        // Waits for a running tick, so session-end stays the journal's last line.
        await timer.DisposeAsync();
        // Disposed after the timer, so no tick polls a disposed adapter.
        session.Dispose();
        return 0;
    }

    static string OnOff(bool on) => on ? "marche" : "arrêt";
    static string Station(NearbyStation s) => $"{s.Station.Service} {s.Station.Name} {s.Station.FrequencyMHz:0.000} MHz à {s.DistanceNm:0.0} NM";

    static void Print(SessionView v)
    {
        Console.WriteLine($"— {v.Simulator} : {v.Status} ({(v.Fresh ? "télémétrie fraîche" : "télémétrie absente ou périmée")})");
        Console.WriteLine($"Phase : {v.Phase}");
        if (v.Aircraft is { } a)
            Console.WriteLine($"Avion : altitude {a.AltitudeFeet:0} ft, hauteur {a.HeightFeet:0} ft, vitesse sol {a.GroundSpeedKnots:0} kt, cap {a.HeadingDegrees:000}°, vario {a.VerticalSpeedFpm:0} ft/min, {(a.OnGround ? "au sol" : "en vol")}, batterie {OnOff(a.Battery)}, avionique {OnOff(a.Avionics)}, moteur {OnOff(a.EngineRunning)}, frein de parking {(a.ParkingBrake ? "serré" : "desserré")}");
        var r = v.Radio;
        Console.WriteLine($"Radio : {r.Status}");
        if (r.Cockpit is { } c) Console.WriteLine($"  COM 1 {c.Com1MHz:0.000}{(c.TransmitCom == 1 ? " (émission)" : "")} / COM 2 {c.Com2MHz:0.000}{(c.TransmitCom == 2 ? " (émission)" : "")}");
        if (r.NearestTower is { } t) Console.WriteLine($"  Tour la plus proche : {Station(t)}");
        if (r.Tuned is { } s) Console.WriteLine($"  Station réglée : {Station(s)}");
        foreach (var n in r.Nearby) Console.WriteLine($"  À proximité : {Station(n)}");
        Console.WriteLine($"Fréquences : {v.FacilitiesStatus}");
        // A hidden panel matches no case, and the plan panel prints only when a plan is set.
        switch (v.Visible ? v.Panel : "")
        {
            case "checklist":
                Console.WriteLine($"Checklist — {v.Phase} :");
                foreach (var i in v.Checklist) Console.WriteLine($"  [{(i.Completed ? "x" : " ")}] {i.Label} « {i.Callout} »{(i.Satisfied ? " (satisfait)" : "")}");
                if (v.OutstandingEarlier > 0) Console.WriteLine($"  Items non validés des phases précédentes : {v.OutstandingEarlier}");
                break;
            case "phrase": Console.WriteLine($"Phraséologie : {v.Phrase}"); break;
            case "plan" when v.Plan is { } p:
                Console.WriteLine($"Plan de vol {p.Callsign} : {p.Departure} → {p.Destination}");
                // ">" marks the active waypoint.
                for (var i = 0; i < p.Waypoints.Length; i++) Console.WriteLine($"  {(i == v.ActiveWaypoint ? ">" : " ")} {p.Waypoints[i].Name}");
                if (v.DistanceNm is { } d) Console.WriteLine($"  Point actif {p.Waypoints[v.ActiveWaypoint].Name} : {d:0.0} NM, cap {v.BearingDegrees:000}°");
                break;
        }
        Console.WriteLine(v.Listening ? "Écoute active" : "Écoute en pause");
        Console.WriteLine($"> {v.Feedback}");
        if (!string.IsNullOrEmpty(v.LogError)) Console.WriteLine($"Journal : {v.LogError}");
    }
}
