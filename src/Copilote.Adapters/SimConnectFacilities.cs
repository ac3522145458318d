/*
 * Schedule and Receive share three maps: the airports read from list packets, pending requests
 * keyed by request id, and finished airports cached by ident. Each scheduled airport gets a new
 * request id and enters pending. Frequency records carrying that id accumulate in its list until
 * the end message moves the deduplicated list into the cache. Pending entries expire after 15
 * seconds and cached ones after 5 minutes, and Stations returns only fresh entries.
 */
using System.Buffers.Binary;
using System.Text;
using Copilote.Core;

namespace Copilote.Adapters;

/// Lit la liste des aéroports de MSFS, planifie les requêtes à la base de scènes et extrait les fréquences radio des aéroports proches.
public sealed class SimConnectFacilities
{
	/// <summary>
	/// An airport record with its name, then nested frequency records with type, frequency and
	/// name; Receive reads the frequency records by this layout.
	/// </summary>
	public static readonly string[] Definition = ["OPEN AIRPORT", "NAME", "OPEN FREQUENCY", "TYPE", "FREQUENCY", "NAME", "CLOSE FREQUENCY", "CLOSE AIRPORT"];
	private readonly Dictionary<string, AirportRequest> airports = [];
	private readonly Dictionary<uint, (AirportRequest Airport, DateTimeOffset At, List<RadioStation> Stations)> pending = [];
	private readonly Dictionary<string, (DateTimeOffset At, RadioStation[] Stations)> cache = [];
	/// <summary>
	/// Request ids start at 1000, away from the list request id 10 and the adapter's data request
	/// ids.
	/// </summary>
	private uint nextRequest = 1_000;

	public RadioStation[] Stations(DateTimeOffset now)
	{
		// An entry cached 4 minutes ago is returned; one cached exactly 5 minutes ago is not.
		return cache.Values.Where(entry => now - entry.At < TimeSpan.FromMinutes(5)).SelectMany(entry => entry.Stations).ToArray();
	}

	public AirportRequest[] Schedule(AircraftState? state, DateTimeOffset now)
	{
		// Stale pending requests are dropped first so they free slots under the limit of eight.
		foreach (var request in pending.Where(entry => now - entry.Value.At > TimeSpan.FromSeconds(15)).Select(entry => entry.Key).ToArray()) pending.Remove(request);
		foreach (var ident in cache.Where(entry => now - entry.Value.At > TimeSpan.FromMinutes(5)).Select(entry => entry.Key).ToArray()) cache.Remove(ident);
		// Takes the 32 nearest airports within 80 NM, keeps those not refreshed in the last 2
		// minutes and not already pending, and caps the count so pending never exceeds 8 (with 5
		// pending, at most 3 are chosen). Refreshing at 2 minutes keeps an airport cached before
		// its 5-minute expiry. state must not be null.
		var selected = airports.Values.Select(airport => (Airport: airport, Distance: Navigation.To(state!, new(airport.Ident, airport.Latitude, airport.Longitude)).DistanceNm)).Where(entry => entry.Distance <= 80).OrderBy(entry => entry.Distance).Take(32).Select(entry => entry.Airport).Where(airport => (!cache.TryGetValue(airport.Ident, out var cached) || now - cached.At > TimeSpan.FromMinutes(2)) && !pending.Values.Any(entry => entry.Airport.Ident == airport.Ident)).Take(Math.Max(0, 8 - pending.Count)).Select(airport => airport with { Request = nextRequest++ }).ToArray();
		foreach (var airport in selected) pending[airport.Request] = (airport, now, []);
		return selected;
	}

	public void Receive(ReadOnlySpan<byte> packet, DateTimeOffset now)
	{
		if (packet.Length < 16)
			return;
		var id = BinaryPrimitives.ReadUInt32LittleEndian(packet[8..]);
		var request = BinaryPrimitives.ReadUInt32LittleEndian(packet[12..]);
		if (id == 18 && request == 10 && packet.Length >= 28)
		{
			var count = BinaryPrimitives.ReadUInt32LittleEndian(packet[16..]);
			var index = BinaryPrimitives.ReadUInt32LittleEndian(packet[20..]);
			var outOf = BinaryPrimitives.ReadUInt32LittleEndian(packet[24..]);
			// Each entry is 33 bytes after a 28-byte header, so 2 entries need exactly 94 bytes;
			// any other size is ignored.
			if (count > 100_000 || outOf == 0 || index >= outOf || packet.Length != 28 + count * 33) return;
			// Index 0 starts a fresh list, so airports missing from the new list disappear.
			if (index == 0) airports.Clear();
			for (var i = 0; i < count && airports.Count < 100_000; i++)
			{
				var offset = 28 + i * 33;
				// Each entry holds a 6-byte ident, a 3-byte region, then latitude and longitude as
				// little-endian doubles.
				var ident = Text(packet.Slice(offset, 6));
				var region = Text(packet.Slice(offset + 6, 3));
				var latitude = BinaryPrimitives.ReadDoubleLittleEndian(packet[(offset + 9)..]);
				var longitude = BinaryPrimitives.ReadDoubleLittleEndian(packet[(offset + 17)..]);
				// Entries with an empty ident or out-of-range coordinates are skipped, and a
				// repeated ident replaces the earlier entry.
				if (ident.Length > 0 && double.IsFinite(latitude) && Math.Abs(latitude) <= 90 && double.IsFinite(longitude) && Math.Abs(longitude) <= 180) airports[ident] = new(0, ident, region, latitude, longitude);
			}
			return;
		}
		if (!pending.TryGetValue(request, out var active)) return;
		if (now - active.At > TimeSpan.FromSeconds(15)) { pending.Remove(request); return; }
		// Stores the collected stations, keeping the first of each id, and frees the request slot.
		if (id == 30) { cache[active.Airport.Ident] = (now, active.Stations.DistinctBy(station => station.Id).ToArray()); pending.Remove(request); return; }
		// Only frequency records pass: the value at offset 24 must be 3, and the packet must be
		// 109 or 112 bytes long, which puts the record at byte 37 or 40. Each airport keeps at
		// most 128 stations.
		if (id != 29 || packet.Length < 37 || BinaryPrimitives.ReadUInt32LittleEndian(packet[24..]) != 3 || packet.Length - 72 is not (37 or 40) || active.Stations.Count >= 128)
			return;
		var offsetBase = packet.Length - 72;
		var typeCode = BinaryPrimitives.ReadInt32LittleEndian(packet[offsetBase..]);
		var frequency = BinaryPrimitives.ReadInt32LittleEndian(packet[(offsetBase + 4)..]);
		// Values are in hertz, and only 118 to 137 MHz is kept; 118100000 becomes 118.1.
		if (frequency is < 118_000_000 or >= 137_000_000) return;
		var type = typeCode switch { 1 => "ATIS", 5 => "GND", 6 => "TWR", 7 => "CLR", 8 => "APPR", 9 => "DEP", 10 => "CTR", _ => "OTHER" };
		var name = Text(packet[(offsetBase + 8)..]);
		// The id joins ident, type and hertz value, so duplicates collapse at the end message; a
		// blank name falls back to the ident followed by the type.
		active.Stations.Add(new($"{active.Airport.Ident}:{type}:{frequency}", active.Airport.Ident, string.IsNullOrWhiteSpace(name) ? $"{active.Airport.Ident} {type}" : name, type, frequency / 1_000_000.0, active.Airport.Latitude, active.Airport.Longitude, "Base de scènes MSFS / SimConnect"));
	}

	/// <summary>
	/// Keeps the text before the first zero byte and removes control characters.
	/// </summary>
	private static string Text(ReadOnlySpan<byte> value) => new(Encoding.UTF8.GetString(value).Split('\0')[0].Where(character => !char.IsControl(character)).ToArray());
}
