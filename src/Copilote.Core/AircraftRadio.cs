/*
 * Immutable snapshot of two COM radios' active and standby frequencies and readiness.
 */
using System;
namespace Copilote.Core;
public sealed record AircraftRadio(DateTimeOffset Timestamp,double Com1MHz,double Com2MHz,double Standby1MHz,double Standby2MHz,int TransmitCom,bool Com1Ready,bool Com2Ready);
