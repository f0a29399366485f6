/*
 * Holds one objective's text, state and logic, and owns the markers placed for it. Every marker
 * change goes out as a game event tagged with this objective and is mirrored in markerList. When
 * autotest is on, the mission test is told of each new marker, and Marker.Destroy calls back into
 * RemoveMarker.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Objective
{
	internal enum ObjectiveState
	{
		Normal,
		Success,
		Failed
	}
	
	internal ObjectiveLogic objectiveLogic;
	internal string text;
	internal object[] list;
	internal ObjectiveState state;
	internal List<Marker> markerList = new List<Marker>();
	
	void Dispose()
	{
		RemoveMarkers();
	}
	
	/// <summary>
	/// Stamps the event with this objective before queueing it, so receivers know its source.
	/// </summary>
	internal void AddEvent(ServerObjectiveEvent ev)
	{
		ev.objective = this;
		GameLogic.instance.AddEvent(ev);
	}
	
	public void RemoveMarkers()
	{
		// Walks backwards because RemoveMarker deletes from markerList, which would shift later
		// indexes in a forward loop.
		for (int i = markerList.Count-1; i >= 0; --i)
		{
			RemoveMarker(markerList[i]);
		}
	}
	
	public void RemoveMarker(Marker marker)
	{
		// The removal event is queued even for a marker not in the list; List.Remove then just
		// returns false.
		AddEvent(new OnRemoveMarker(marker));
		markerList.Remove(marker);
	}
	
	public Marker AddMarker(string locationName, MarkerType type=MarkerType.Normal, MarkerSize size=MarkerSize.Large)
	{
		// It's not a structure, because the mission test can use the runtime data and the marker object will midify it.
		Marker marker = new Marker();
		
		// If the location lookup or its use throws, the error is logged and the marker is still
		// returned. That marker is unregistered: it has no objective, no event was sent, and it is
		// not in markerList.
		try
		{
			Location location = GameLogic.instance.GetLocation(locationName);
			AddMarker(marker, location.position, type, size, MarkerMode.All);
		}
		catch (Exception e)
		{
			Debug.LogError("Invalid parameters: AddMarker(string locationName) " + e);
		}
		
		return marker;
	}
	
	public Marker AddMarker(Vector3 position, MarkerType type=MarkerType.Normal, MarkerSize size=MarkerSize.Large)
	{
		// It's not a structure, because the mission test can use the runtime data and the marker object will midify it.
		Marker marker = new Marker();
		AddMarker(marker, position, type, size, MarkerMode.All);
		return marker;
	}
	
	internal Marker[] AddArtilleryMarker(Vector3 centre, float orientation, PlayerId ownerPlayer, MarkerType centreType, MarkerSize centreSize, MarkerType targetType, MarkerSize targetSize, bool alignGuns)
	{
		Player player = GameLogic.instance.GetPlayer(ownerPlayer);
		if (player == null)
			return null;
		
		// orientation becomes an offset from the player's default strike direction at centre: a
		// default of 90 with 30 passed gives 120 degrees.
		orientation = (Kite.Angle.FromDegrees(player.GetDefaultArtilleryStrikeDirection((Kite.Vec2)centre)) + Kite.Angle.FromDegrees(orientation)).degrees;
		if (alignGuns)
			player.AimArtilleryStrike(centre, orientation);
		
		Vector3[] targetPoints = player.GetArtilleryTargetPoints(centre, orientation);
		// Index 0 is the centre marker, hidden from the terrain. Indices 1 onward follow
		// targetPoints in order and are hidden from the minimap.
		Marker[] markers = new Marker[targetPoints.Length + 1];
		
		markers[0] = new Marker();
		AddMarker(markers[0], centre, centreType, centreSize, MarkerMode.NoTerrain);
		
		for (int i = 0, c = targetPoints.Length; i < c; ++i)
		{
			int markerIndex = i + 1;
			
			markers[markerIndex] = new Marker();
			AddMarker(markers[markerIndex], targetPoints[i], targetType, targetSize, MarkerMode.NoMinimap);
		}
		
		return markers;
	}

	void AddMarker(Marker marker, Vector3 position, MarkerType type, MarkerSize size, MarkerMode mode)
	{
		// The add event is queued before the fields are filled. The marker is then listed and,
		// under autotest, reported to the mission test.
		AddEvent(new OnAddMarkerEvent(marker, position, type, size, mode));
		
		marker.objective = this;
		marker.position = position;
		marker.type = type;
		marker.size = size;
		marker.mode = mode;
		
		markerList.Add(marker);
		
		if (GameLogic.instance.autotestEnabled)
			MissionTest.instance.OnMarkerCreated(marker);
	}
}
