/*
 * Serves the xplane12 mode: every poll returns a fixed name and message with null telemetry.
 */
using Copilote.Core;

namespace Copilote.Adapters;

public sealed class XPlane12Adapter : ISimulatorAdapter
{
    public string Id => "xplane12";
    public AdapterSnapshot Poll(DateTimeOffset now) => new("X-Plane 12", "Adaptateur préparé, transport non implémenté. Aucune télémétrie.", null);
    public void Dispose() { }
}
