/*
 * Lists the flight simulators that are running by matching process names without regard to case.
 * The HashSet keeps each label once even when several matching processes exist. Processes whose
 * name can't be read are skipped, and every Process object is disposed.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Copilote.Adapters;

public static class SimulatorDetection
{
    public static string[] Running()
    {
        var detected = new HashSet<string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var name = process.ProcessName;
                    if (name.Equals("FlightSimulator2024", StringComparison.OrdinalIgnoreCase)) detected.Add("MSFS 2024");
                    else if (name.Equals("FlightSimulator", StringComparison.OrdinalIgnoreCase)) detected.Add("MSFS 2020");
                    else if (name.StartsWith("X-Plane", StringComparison.OrdinalIgnoreCase)) detected.Add("X-Plane détecté (version non vérifiée)");
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { continue; }
            }
        }
        return detected.ToArray();
    }
}
