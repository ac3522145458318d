/*
 * Connects to the simulator through the SimConnect native library and turns its messages into an
 * AdapterSnapshot on each Poll call. When no connection is held and the retry time has passed,
 * Poll opens one and registers the aircraft, radio and facility definitions. It then drains every
 * queued message, sending each one to the aircraft, radio and facility decoders. While connected,
 * it also asks at intervals for the airport list and for frequency data on the nearby airports
 * that SimConnectFacilities schedules. Close resets the handle, the decoded state and the facility
 * bookkeeping, and native failures are caught and turned into a five-second retry.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Copilote.Core;

namespace Copilote.Adapters;

public sealed class SimConnectAdapter : ISimulatorAdapter, IDisposable
{
	/// <summary>
	/// Aircraft variables, registered on definition 1 and each read as a 64-bit float; their order
	/// is the field order of the returned data block, so any change here must match the decoder
	/// that reads definition 1.
	/// </summary>
	private static readonly (string Name, string Unit)[] Variables =
	[
		("PLANE LATITUDE", "degrees"),
		("PLANE LONGITUDE", "degrees"),
		("PLANE ALTITUDE", "feet"),
		("PLANE ALT ABOVE GROUND", "feet"),
		("GROUND VELOCITY", "knots"),
		("PLANE HEADING DEGREES TRUE", "degrees"),
		("VERTICAL SPEED", "feet per minute"),
		("SIM ON GROUND","bool"),("ELECTRICAL MASTER BATTERY:1","bool"),("AVIONICS MASTER SWITCH:1","bool"),
		("GENERAL ENG COMBUSTION:1","bool"),("BRAKE PARKING POSITION","bool"),
	];

	/// <summary>
	/// Radio variables, registered the same way on definition 2; COM1 and COM2 entries alternate,
	/// and this order is the field order of the radio data block.
	/// </summary>
	private static readonly (string Name, string Unit)[] RadioVariables =
	[
		("COM ACTIVE FREQUENCY:1", "MHz"),
		("COM ACTIVE FREQUENCY:2", "MHz"),
		("COM STANDBY FREQUENCY:1", "MHz"),
		("COM STANDBY FREQUENCY:2", "MHz"),
		("COM TRANSMIT:1", "bool"),
		("COM TRANSMIT:2", "bool"),
		("COM STATUS:1", "enum"),
		("COM STATUS:2", "enum"),
		("COM RECEIVE:1","bool"),
		("COM RECEIVE:2","bool"),
	];

	/// <summary>
	/// IntPtr.Zero means not connected, which Poll treats as the cue to reopen once retryAt is
	/// reached.
	/// </summary>
	private IntPtr handle;
	/// <summary>
	/// The default value is the minimum time, so the first Poll tries to open at once.
	/// </summary>
	private DateTimeOffset retryAt;
	private DateTimeOffset openedAt;
	private AircraftState? state;
	private AircraftRadio? radio;
	private string status = "Recherche de MSFS…";
	private string simulator = "MSFS 2020 / 2024";
	private SimConnectFacilities facilities = new();
	private string facilitiesStatus = "Recherche des fréquences du simulateur…";
	/// <summary>
	/// Send ids of facility requests, so that an error message naming one of them can be tied back
	/// to the facility calls; cleared once it holds more than 512 ids so it stays bounded.
	/// </summary>
	private readonly HashSet<uint> facilityPackets = [];
	/// <summary>
	/// Set by a successful open and cleared by a rejected facility request or by Close; it gates
	/// every airport list and frequency request.
	/// </summary>
	private bool facilitiesEnabled;
	/// <summary>
	/// Next airport list request (every 10 minutes) and next nearby frequency query (every 2
	/// seconds).
	/// </summary>
	private DateTimeOffset nextFacilityList;
	private DateTimeOffset nextFacilityQuery;

	// Permet d'indiquer un chemin absolu vers SimConnect.dll par une variable d'environnement.
	static SimConnectAdapter()
	{
		var explicitLibrary = Environment.GetEnvironmentVariable("COPILOTE_SIMCONNECT_DLL");
		// Acts only on Windows when the variable is set. A relative path throws, which shows up as
		// a TypeInitializationException on first use of the class. Otherwise SimConnect.dll is
		// loaded from that path, and any other name returns IntPtr.Zero, which falls back to
		// normal resolution.
		if (OperatingSystem.IsWindows() && !string.IsNullOrWhiteSpace(explicitLibrary))
		{
			if (!Path.IsPathFullyQualified(explicitLibrary))
				throw new ArgumentException("COPILOTE_SIMCONNECT_DLL doit être un chemin absolu.");
			NativeLibrary.SetDllImportResolver(typeof(SimConnectAdapter).Assembly, (name, _, _) =>
				name == "SimConnect.dll" ? NativeLibrary.Load(explicitLibrary) : IntPtr.Zero);
		}
	}
	public string Id => "msfs";
	/// <summary>
	/// Facility definition id, distinct from the data definitions 1 and 2.
	/// </summary>
	private const uint FacilityDefinition = 3;

	public AdapterSnapshot Poll(DateTimeOffset now)
	{
		try
		{
			// Check turns any negative result into an exception that the catch below handles, so a
			// registration that fails partway ends in Close and a later retry.
			if (handle == IntPtr.Zero && now >= retryAt)
			{
				Check(Native.Open(out handle, "Copilote", IntPtr.Zero, 0, IntPtr.Zero, 0));
				openedAt = now;
				// Aircraft on definition and request 1, radio on 2: the ids the packet decoders check.
				foreach (var (definition, variables) in new[] { (1u, Variables), (2u, RadioVariables) })
				{
					// The definition id is reused as the request id, so replies carry the same
					// number for both.
					foreach (var (name, unit) in variables) Check(Native.AddDefinition(handle, definition, name, unit, 4 /*FLOAT64*/, 0, 0xFFFFFFFF /*unused*/));
					Check(Native.RequestData(handle, definition, definition, 0 /*user aircraft*/, 4 /*each second*/, 0, 0, 0, 0));
				}
				// Fields are added in the order given by SimConnectFacilities.Definition, which
				// nests frequency records inside each airport record.
				foreach (var field in SimConnectFacilities.Definition) Check(Native.AddFacilityDefinition(handle, FacilityDefinition, field));
				facilitiesEnabled = true;
			}
			// Every waiting message is taken; a negative result means none is left.
			while (handle != IntPtr.Zero && Native.GetNextDispatch(handle, out var data, out var size) >= 0)
			{
				var packet = new byte[size];
				Marshal.Copy(data, packet, 0, packet.Length);
				// A packet shorter than 12 bytes can't hold the message id at offset 8, so it is
				// skipped.
				if (packet.Length < 12) continue;
				switch (BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(8)))
				{
					// Only the text before the first zero byte, starting at offset 12, is kept as
					// the simulator name.
					case 2: simulator = Encoding.UTF8.GetString(packet.AsSpan(12)).Split('\0')[0]; status = "Connecté au simulateur"; break;
					// Drops the connection and schedules a reopen five seconds later.
					case 3: Close(); status = "Simulateur fermé — nouvel essai dans 5 s"; retryAt = now.AddSeconds(5); break;
					// When the send id at offset 16 matches a stored facility request, facility
					// requests stop for this connection, while aircraft and radio data keep
					// flowing.
					case 1 when packet.Length >= 20 && facilityPackets.Contains(BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(16))):
						facilitiesEnabled = false; facilitiesStatus = "Fréquences du simulateur refusées pour cette connexion"; break;
					default:
						// Every other packet is offered to all three decoders; a null result keeps
						// the last known value, so unrelated packets don't clear state.
						state = SimConnectPacket.Decode(packet, now) ?? state;
						radio = SimConnectRadioPacket.Decode(packet, now) ?? radio;
						facilities.Receive(packet, now);
						break;
				}
			}
			// Runs after the dispatch loop, so a close seen inside the loop skips all facility
			// work.
			if (handle != IntPtr.Zero && facilitiesEnabled)
			{
				// Request id 10 is the id that SimConnectFacilities.Receive checks for airport
				// list packets.
				if (now >= nextFacilityList) { FacilityCall(Native.RequestFacilitiesList(handle, 0 /*airports*/, 10)); nextFacilityList = now.AddMinutes(10); }
				// Nearby queries wait for a decoded aircraft position, because Schedule measures
				// distances from it.
				if (state is not null && now >= nextFacilityQuery)
				{
					foreach (var airport in facilities.Schedule(state, now)) FacilityCall(Native.RequestFacilityData(handle, FacilityDefinition, airport.Request, airport.Ident, airport.Region));
					nextFacilityQuery = now.AddSeconds(2);
				}
			}
			else if (handle == IntPtr.Zero) facilitiesStatus = "Fréquences indisponibles : simulateur non connecté";
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or ExternalException or InvalidOperationException or ArgumentException)
		{
			// Only loading and interop failures reach this point; any other exception goes to the
			// caller. Because the handle is zero after Close, the Poll five seconds later reopens.
			Close();
			status = $"Simulateur injoignable ({ex.Message}) — nouvel essai dans 5 s";
			retryAt = now.AddSeconds(5);
		}
		// After Close the facility object is new and its cache is empty, so a disconnected
		// snapshot lists no stations.
		var stations = facilities.Stations(now);
		// The with-expression builds a new state record that carries the radio values and leaves
		// the stored state unchanged.
		return new AdapterSnapshot(simulator, status, state is null ? null! : state with { Radio = radio! })
		{ Stations = stations, FacilitiesStatus = facilitiesEnabled ? $"{stations.Length} fréquences connues du simulateur" : facilitiesStatus };
	}

	/// <summary>
	/// Reads the last sent packet id right after the request so it belongs to that request; Poll
	/// matches error messages against these stored ids.
	/// </summary>
	private void FacilityCall(int result) { Check(result); Check(Native.GetLastSentPacketId(handle, out var packet)); if (facilityPackets.Count > 512) facilityPackets.Clear(); facilityPackets.Add(packet); }
	/// <summary>
	/// Negative results are failure HRESULTs; ThrowExceptionForHR turns them into exceptions that
	/// Poll catches.
	/// </summary>
	private static void Check(int result) { if (result < 0) Marshal.ThrowExceptionForHR(result); }
	/// <summary>
	/// Calling it when already closed only resets the fields again.
	/// </summary>
	private void Close()
	{
		if (handle != IntPtr.Zero) Native.Close(handle);
		handle = IntPtr.Zero;
		state = null;
		radio = null;
		facilities = new();
		facilityPackets.Clear();
		// Default times make both the airport list request and the nearby queries fire on the
		// first Poll after reopening.
		nextFacilityList = nextFacilityQuery = default;
		facilitiesEnabled = false;
	}
	public void Dispose() => Close();

	private static class Native
	{
		private const string Library = "SimConnect.dll";
		[DllImport(Library, EntryPoint = "SimConnect_Open", ExactSpelling = true, CharSet = CharSet.Ansi), DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.System32)]
		internal static extern int Open(out IntPtr handle, string name, IntPtr window, uint userEvent, IntPtr eventHandle, uint configIndex);
		[DllImport(Library, EntryPoint = "SimConnect_Close"), DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.System32)]
		internal static extern int Close(IntPtr handle);
		[DllImport(Library, EntryPoint = "SimConnect_GetNextDispatch"), DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.System32)]
		internal static extern int GetNextDispatch(IntPtr handle, out IntPtr data, out uint size);
		[DllImport(Library, EntryPoint = "SimConnect_AddToDataDefinition", ExactSpelling = true, CharSet = CharSet.Ansi), DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.System32)]
		internal static extern int AddDefinition(IntPtr handle, uint definition, string name, string units, uint type, float epsilon, uint datum);
		[DllImport(Library, EntryPoint = "SimConnect_RequestDataOnSimObject"), DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.System32)]
		internal static extern int RequestData(IntPtr handle, uint request, uint definition, uint objectId, uint period, uint flags, uint origin, uint interval, uint limit);
		[DllImport(Library, EntryPoint = "SimConnect_AddToFacilityDefinition", ExactSpelling = true, CharSet = CharSet.Ansi)]
		internal static extern int AddFacilityDefinition(IntPtr handle, uint definition, string field);
		[DllImport(Library, EntryPoint = "SimConnect_RequestFacilitiesList")]
		internal static extern int RequestFacilitiesList(IntPtr handle, uint type, uint request);
		[DllImport(Library, EntryPoint = "SimConnect_RequestFacilityData", ExactSpelling = true, CharSet = CharSet.Ansi)]
		internal static extern int RequestFacilityData(IntPtr handle, uint definition, uint request, string ident, string region);
		[DllImport(Library, EntryPoint = "SimConnect_GetLastSentPacketID")]
		internal static extern int GetLastSentPacketId(IntPtr handle, out uint packet);
	}
}
