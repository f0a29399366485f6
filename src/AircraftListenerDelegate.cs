/*
 * A callback type that receives the executing server unit and a target position, and returns
 * nothing.
 */
using UnityEngine;

public delegate void AircraftListenerDelegate(ServerUnit executor, Vector3 targetPosition);
