/*
 * Decodes fixed-layout little-endian SimConnect packets into aircraft telemetry and radio state.
 * Each decoder first checks the length and the header words at fixed offsets, and returns null on
 * any mismatch. It then reads a run of doubles starting at byte 40. The telemetry decoder throws
 * on non-finite values or out-of-range coordinates, while the radio decoder returns null on
 * non-finite values.
 */
using System.Buffers.Binary;
using Copilote.Core;

namespace Copilote.Adapters;

public static class SimConnectPacket
{
    /// <summary>
    /// 136 is a 40-byte header plus 12 doubles of 8 bytes each.
    /// </summary>
    public const int Size = 136;
    public static AircraftState? Decode(ReadOnlySpan<byte> packet, DateTimeOffset now)
    {
        if (packet.Length < Size || BinaryPrimitives.ReadUInt32LittleEndian(packet[8..]) != 8u || BinaryPrimitives.ReadUInt32LittleEndian(packet[12..]) != 1u || BinaryPrimitives.ReadUInt32LittleEndian(packet[16..]) != 0u ||
            BinaryPrimitives.ReadUInt32LittleEndian(packet[20..]) != 1u || BinaryPrimitives.ReadUInt32LittleEndian(packet[24..]) != 0u ||
            BinaryPrimitives.ReadUInt32LittleEndian(packet[36..]) != 12u) return null;
        var values = new double[12];
        for (var i = 0; i < values.Length; i++) values[i] = BinaryPrimitives.ReadDoubleLittleEndian(packet[(40 + i * 8)..]);
        // The first two values must lie within ±90 and ±180; otherwise the packet counts as
        // corrupt.
        if (values.Any(value => !double.IsFinite(value)) || Math.Abs(values[0]) > 90 || Math.Abs(values[1]) > 180) throw new InvalidOperationException("Télémétrie SimConnect invalide.");
        // The last five values become booleans, and anything above 0.5 is true.
        return new AircraftState(now, values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7] > .5, values[8] > .5, values[9] > .5, values[10] > .5, values[11] > .5);
    }
}

public static class SimConnectRadioPacket
{
    /// <summary>
    /// 120 is 40 header bytes plus 10 doubles of 8 bytes.
    /// </summary>
    public const int Size = 120;
    public static AircraftRadio? Decode(ReadOnlySpan<byte> packet, DateTimeOffset now)
    {
        if (packet.Length < Size || BinaryPrimitives.ReadUInt32LittleEndian(packet[8..]) != 8u || BinaryPrimitives.ReadUInt32LittleEndian(packet[12..]) != 2u || BinaryPrimitives.ReadUInt32LittleEndian(packet[16..]) != 0u ||
            BinaryPrimitives.ReadUInt32LittleEndian(packet[20..]) != 2u || BinaryPrimitives.ReadUInt32LittleEndian(packet[24..]) != 0u ||
            BinaryPrimitives.ReadUInt32LittleEndian(packet[36..]) != 10u) return null;
        var v = new double[10];
        for (var i = 0; i < v.Length; i++) v[i] = BinaryPrimitives.ReadDoubleLittleEndian(packet[(40 + i * 8)..]);
        if (v.Any(value => !double.IsFinite(value))) return null;
        // 0 when v[4] and v[5] agree, whether both are on or both are off; 1 when only v[4] is
        // set; 2 when only v[5] is set. For example, 1.0 and 0.0 give 1.
        var selected = v[4] > .5 == v[5] > .5 ? 0 : v[4] > .5 ? 1 : 2;
        // Each flag needs its v[6] or v[7] value to be exactly zero and its v[8] or v[9] value to
        // be above 0.5.
        return new AircraftRadio(now, v[0], v[1], v[2], v[3], selected, v[6] == 0 && v[8] > .5, v[7] == 0 && v[9] > .5);
    }
}
