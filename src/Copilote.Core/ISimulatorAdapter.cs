namespace Copilote.Core;

/// <summary>
/// Poll runs on each session tick, and Id is written to the journal.
/// </summary>
public interface ISimulatorAdapter : IDisposable { string Id { get; } AdapterSnapshot Poll(DateTimeOffset now); }
