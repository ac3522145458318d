namespace Copilote.Core;

/// <summary>
/// Declared in flight order; the code here compares phases only for equality.
/// </summary>
public enum FlightPhase { BeforeStart, BeforeTaxi, Taxi, Climb, Cruise, Approach, AfterLanding, Shutdown }
