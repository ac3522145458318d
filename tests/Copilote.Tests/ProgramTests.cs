using System.Diagnostics;
using System.Text;

namespace Copilote.Tests;

/// The program as its users start it, typed to through its standard input.
sealed class App : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new();
    public readonly string Logs = Path.Combine(Path.GetTempPath(), "copilote-app-" + Guid.NewGuid().ToString("N"));

    public App(string mode, string? simulatorFile = null)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Copilote.App.dll"), "--mode", mode]) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["XDG_DATA_HOME"] = Logs;
        start.Environment["LD_LIBRARY_PATH"] = AppContext.BaseDirectory;
        if (simulatorFile is not null) start.Environment["SIMCONNECT_STUB_FILE"] = simulatorFile;
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    /// Types the line once, then an empty line (which only prints the view) each half second, until the output holds the text.
    public string Until(string line, string text, int seconds = 15)
    {
        var from = Output.Length;
        process.StandardInput.WriteLine(line);
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; process.StandardInput.WriteLine())
        {
            Thread.Sleep(500);
            if (Output[from..].Contains(text)) return Output[from..];
        }
        throw new TimeoutException($"« {text} » absent après « {line} » :\n{Output[from..]}");
    }

    public int End() { process.StandardInput.Close(); if (process.WaitForExit(20_000)) process.WaitForExit(); return process.ExitCode; }

    public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); if (Directory.Exists(Logs)) Directory.Delete(Logs, true); }
}

public sealed class ProgramTests
{
    [Fact]
    public void Demo_mode_runs_the_walk_through()
    {
        using var app = new App("demo");
        app.Until("", "(télémétrie fraîche)");
        Assert.Contains("Validé : Frein de parking — serré", app.Until("frein de parking serré", "> Validé"));
        Assert.Contains("Validation refusée : effectue", app.Until("batterie marche", "Validation refusée"));
        app.Until("demo battery", "batterie marche,");
        app.Until("batterie marche", "Validé : Batterie — marche");
        app.Until("demo engine", "moteur marche");
        app.Until("checklist", "Phase : Avant roulage");
        app.Until("demo avionics", "avionique marche");
        Assert.Contains("Station réglée : TWR Tour école fictive 118.005 MHz", app.Until("demo radio", "Tour école fictive — prêt pour ton appel"));
        app.Until("plan de vol", "Plan de vol F-GJPP : LFBD → LFBO");
        Assert.Contains("Point actif ENROUTE :", app.Until("point suivant", "> Point suivant sélectionné."));
        Assert.Equal(0, app.End());
        var journal = File.ReadAllLines(Directory.GetFiles(Path.Combine(app.Logs, "CopiloteVR", "logs")).Single());
        Assert.Contains("\"type\":\"session-end\"", journal[^1]);
    }

    [Fact]
    public void Unknown_mode_stops_with_the_factory_message()
    {
        using var app = new App("foo");
        Assert.NotEqual(0, app.End());
        Assert.Contains("Mode attendu : auto, msfs, demo ou xplane12.", app.Output);
    }

    [Fact]
    public void Msfs_mode_connects_to_the_simulator_and_follows_it()
    {
        var file = Path.Combine(Path.GetTempPath(), "simconnect-" + Guid.NewGuid().ToString("N") + ".txt");
        var example = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/simconnect/example.txt"));
        using var app = new App("msfs", file);
        try
        {
            app.Until("checklist", "Simulateur injoignable");
            File.WriteAllText(file, example);
            var connected = app.Until("checklist", "Station réglée");
            Assert.Contains("— Simulateur de substitution SimConnect : Connecté au simulateur (télémétrie fraîche)", connected);
            Assert.Contains("Radio : Bordeaux Tour — prêt pour ton appel", connected);
            Assert.Contains("Tour la plus proche : TWR Bordeaux Tour 118.300 MHz", connected);
            File.WriteAllText(file, example.Replace("GENERAL ENG COMBUSTION:1=0", "GENERAL ENG COMBUSTION:1=1").Replace("BRAKE PARKING POSITION=1", "BRAKE PARKING POSITION=0").Replace("GROUND VELOCITY=0", "GROUND VELOCITY=10"));
            app.Until("checklist", "Phase : Roulage");
            File.Delete(file);
            app.Until("checklist", "Simulateur fermé");
            File.WriteAllText(file, example);
            app.Until("checklist", "Connecté au simulateur (télémétrie fraîche)");
        }
        finally { File.Delete(file); }
    }
}
