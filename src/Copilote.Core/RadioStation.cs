/*
 * Immutable record of one station's frequency, position, service and source.
 */
namespace Copilote.Core;
public sealed record RadioStation(string Id,string Airport,string Name,string Service,double FrequencyMHz,double Latitude,double Longitude,string Source);
