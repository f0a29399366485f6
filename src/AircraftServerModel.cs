/*
 * Server-side model for aircraft units that clones itself and places its skeleton on each position
 * update. The rotation is the tilt applied after the yaw about world up. Units flagged as parked
 * are first snapped to the ground and given a fixed tilt.
 */
using Kite;
using UnityEngine;
using System.Collections.Generic;

public class AircraftServerModel : VehicleServerModel 
{
    public AircraftServerModel() { }
    internal override void ServerStart(ServerUnit unit)
    {
        base.ServerStart (unit);
    }

    internal override ServerModel Clone()
    {
        var serverModelClone = new AircraftServerModel();
        // Maps each original transform to its clone while the skeleton is copied, so FillClone can
        // point references at the new skeleton.
        var transformDict = new Dictionary<ServerTransform, ServerTransform>();

        serverModelClone.serverSkeleton = CloneServerSkeleton(ref transformDict);
        FillClone(serverModelClone, transformDict);
        return serverModelClone;
    }

    internal override void ServerUpdatePositionAndTilt(bool dead)
    {
        var orientation = Quaternion.AngleAxis(unit.ServerYaw.degrees, Vector3.up);
        if (prototype.auxType.HasFlag (AuxiliaryType.ParkedUnit))
        {
            // Ground height at the 2D position is raised by positionLift. The tilt axis is the
            // yawed right vector, so bodyTilt turns the body about its own sideways axis.
            var up = TerrainManager.AlignToGround((Kite.Vec2) unit.ServerPosition, 0.0f) + Vector3.up * prototype.feedback.positionLift;
            unit.ServerPosition = up;
            unit.ServerTilt = Quaternion.AngleAxis(prototype.feedback.bodyTilt, orientation * Vector3.right);
        }
        serverSkeleton.SetPositionAndRotation(unit.ServerPosition, unit.ServerTilt * orientation);

    }

	internal override void ServerUpdate()
	{
        base.ServerUpdate ();
    }
}
