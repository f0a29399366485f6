/*
 * Convoy behaviour switches; each option is its own bit, and None is all clear.
 */
using System;

[Flags]
public enum ConvoyOptions
{
    None = 0,
    FollowSpline = 1 << 0,
    KeepArrived = 1 << 1,
    NotifyFullStop = 1 << 2,
    ValidateContainerGroup = 1 << 3,
    AllowCriticalDamage = 1 << 4,
    AllowCrewUnload = 1 << 5
}
