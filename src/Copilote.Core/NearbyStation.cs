/*
 * Pairs a radio station with a distance value, DistanceNm.
 */
namespace Copilote.Core;
public sealed record NearbyStation(RadioStation Station,double DistanceNm);
