/*
 * Holds a flight plan and builds one from JSON through Parse, which deserializes with shared
 * options and then throws ArgumentException on the first field, code, runway or waypoint that
 * breaks a rule. Example returns a ready-made plan that passes every check.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Copilote.Core;
public sealed record FlightPlan(string Callsign, string Departure, string Destination, string Station, string Runway, string Taxiway, string Atis, Waypoint[] Waypoints)
{
 /// <summary>
 /// Shared by deserialization; Web defaults match camelCase JSON names case-insensitively.
 /// </summary>
 public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web){WriteIndented=true};
 public static FlightPlan Example => new("F-GJPP","LFBD","LFBO","Bordeaux Sol","23","Alpha","Alpha",new[]{new Waypoint("LFBD",44.8283,-.7156),new Waypoint("ENROUTE",44.25,.4),new Waypoint("LFBO",43.6293,1.3638)});
 public static FlightPlan Parse(string json)
   {
   // The length is counted in characters, not bytes.
   if(json.Length>128000) throw new System.ArgumentException("Plan limité à 128 Ko.");
   var p=JsonSerializer.Deserialize<FlightPlan>(json,JsonOptions)??throw new System.ArgumentException("Plan vide.");
   // Runs before the regex checks, which would throw on a null value.
   foreach(var v in new[]{p.Callsign,p.Departure,p.Destination,p.Station,p.Runway,p.Taxiway,p.Atis})if(string.IsNullOrWhiteSpace(v)||v.Length>80||v.Any(char.IsControl))throw new System.ArgumentException("Champs texte requis, sans caractères de contrôle, maximum 80 caractères.");
   if(!Regex.IsMatch(p.Departure,"^[A-Z]{4}$")||!Regex.IsMatch(p.Destination,"^[A-Z]{4}$"))throw new System.ArgumentException("Départ et arrivée : codes OACI de quatre lettres majuscules.");
   // Two digits from 01 to 36 plus an optional L, R or C: "23" and "09L" pass, "00" and "37" fail.
   if(!Regex.IsMatch(p.Runway,"^(0[1-9]|[12][0-9]|3[0-6])[LRC]?$"))throw new System.ArgumentException("Piste attendue : 01 à 36, avec L/R/C facultatif.");
   if(p.Waypoints is null||p.Waypoints.Length<2||p.Waypoints.Length>100)throw new System.ArgumentException("Le plan doit contenir de 2 à 100 points.");
   // IsFinite comes first because NaN compares false against the range limits.
   foreach(var wp in p.Waypoints)if(wp is null||string.IsNullOrWhiteSpace(wp.Name)||wp.Name.Length>40||wp.Name.Any(char.IsControl)||!double.IsFinite(wp.Latitude)||!double.IsFinite(wp.Longitude)||System.Math.Abs(wp.Latitude)>90||System.Math.Abs(wp.Longitude)>180)throw new System.ArgumentException("Point de navigation invalide.");
   return p;
   }
}
