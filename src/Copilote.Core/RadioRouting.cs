/*
 * Builds a radio view from aircraft telemetry and a station list. It rejects stale telemetry,
 * keeps valid airband stations within 80 nm sorted by distance, and finds the nearest tower. It
 * then matches the transmitting COM frequency to a nearby ATC service. Every result carries a
 * status message, and the nearby list is capped at 20 entries.
 */
namespace Copilote.Core;

using System;
using System.Collections.Generic;
using System.Linq;

public static class RadioRouting
{
    public static RadioView Resolve(AircraftState? aircraft, IEnumerable<RadioStation> stations, DateTimeOffset now)
    {
        // Telemetry older than 4 s, or stamped more than 1 s ahead of now, yields a view with no
        // radio, tower or stations.
        if (aircraft is null || now - aircraft.Timestamp > TimeSpan.FromSeconds(4) || aircraft.Timestamp > now.AddSeconds(1))
            return new("Télémétrie absente ou périmée", null, null, null, Array.Empty<NearbyStation>());

        // Only stations with a finite frequency in [118, 137) MHz and in-range coordinates get a
        // distance. Equal distances are ordered by Id, so the first match is deterministic.
        var nearby = stations
            .Where(station => double.IsFinite(station.FrequencyMHz) &&
                station.FrequencyMHz is >= 118 and < 137 &&
                double.IsFinite(station.Latitude) && Math.Abs(station.Latitude) <= 90 &&
                double.IsFinite(station.Longitude) && Math.Abs(station.Longitude) <= 180)
            .Select(station => new NearbyStation(station, Navigation.To(aircraft,
                new(station.Airport, station.Latitude, station.Longitude)).DistanceNm))
            .Where(station => station.DistanceNm <= 80)
            .OrderBy(station => station.DistanceNm).ThenBy(station => station.Station.Id).ToArray();
        var tower = nearby.FirstOrDefault(station => station.Station.Service == "TWR");

        var radio = aircraft.Radio;
        // Radio state must be fresher than telemetry (3 s). The tower and nearby list are still
        // returned without it.
        if (radio is null || now - radio.Timestamp > TimeSpan.FromSeconds(3) || radio.Timestamp > now.AddSeconds(1))
            return new("État radio absent ou périmé", null, tower, null,
                nearby.Take(20).ToArray());
        // Only COM1 or COM2 can be ready. Any other TransmitCom value counts as not ready, so no
        // station is selected.
        var transmitterReady = radio.TransmitCom == 1 ? radio.Com1Ready : radio.TransmitCom == 2 && radio.Com2Ready;
        var transmitFrequency = radio.TransmitCom == 1 ? radio.Com1MHz : radio.Com2MHz;
        var selected = transmitterReady ? nearby.FirstOrDefault(station =>
            SameChannel(station.Station.FrequencyMHz, transmitFrequency) &&
            station.Station.Service is "TWR" or "GND" or "CLR" or "APPR" or "DEP" or "CTR") : null;
        return new(!transmitterReady ? "Sélectionne une COM alimentée en émission et réception" :
            selected is null ? "Aucun service ATC connu sur la fréquence active" :
            $"{selected.Station.Name} — prêt pour ton appel", radio, tower, selected,
            nearby.Take(20).ToArray());
    }

    /// <summary>
    /// Compares at kHz resolution: 118.0004 and 118.0 both round to 118000 and match.
    /// </summary>
    public static bool SameChannel(double first, double second) =>
        double.IsFinite(first) && double.IsFinite(second) &&
        Math.Round(first * 1_000, MidpointRounding.AwayFromZero) ==
        Math.Round(second * 1_000, MidpointRounding.AwayFromZero);
}
