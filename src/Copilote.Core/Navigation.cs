/*
 * Computes the great-circle distance and initial course from an aircraft's position to a waypoint
 * with the haversine formula, taking latitude and longitude in degrees.
 */
using System;

namespace Copilote.Core;
public static class Navigation {
  public static (double DistanceNm, double CourseDegrees) To(AircraftState state, Waypoint point) {
    double f1 = state.Latitude * Math.PI / 180, f2 = point.Latitude * Math.PI / 180;
    var dLat = f2 - f1; var dLon = (point.Longitude - state.Longitude) * Math.PI / 180;
    var a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(f1) * Math.Cos(f2) * Math.Pow(Math.Sin(dLon / 2), 2);
    // Clamping keeps rounding from pushing a past 1, which would make Asin return NaN.
    var distance = 6880.13 * Math.Asin(Math.Sqrt(Math.Clamp(a, 0, 1)));
    var bearing = Math.Atan2(Math.Sin(dLon) * Math.Cos(f2), Math.Cos(f1) * Math.Sin(f2) - Math.Sin(f1) * Math.Cos(f2) * Math.Cos(dLon));
    // Atan2 yields −180 to 180 degrees, so −90 becomes (−90+360)%360 = 270.
    return (distance, (bearing * 180 / Math.PI + 360) % 360);
  }
}
