/*
 * Tracks clearing the Volga area with the same marker swap as the factory objective: one Volga
 * marker until the mission sets volga_Triggered, then one marker per nonempty side list. Every 20
 * server frames it checks whether both side lists are empty; if so, it picks closing chatter by
 * obj2Done, sets obj3Done and ends with success. Group wipe-outs remove each side's marker once
 * its list is empty.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

[Serializable]
public class GE05_Obj3 : ObjectiveLogic
{
	/// <summary>
	/// volga_2_marker pairs with the left marker and volga_1_marker with the right; true means
	/// there is no live marker to destroy.
	/// </summary>
	private bool volga_2_marker = true;
	private Marker volgaRightMarker;
	private bool volga_1_marker = true;
	private Marker volgaLeftMarker;
	private GE05 m;
	private Marker Volga;
	private bool volga_marker;

	public override void OnStart()
	{
		this.m = (GE05)MonoBehaviourSingleton<Mission>.instance;
		if (m.volga_Triggered == true)
        {
			if (m.volgaLeft.Count > 0)
			{
				volgaLeftMarker = this.objective.AddMarker("L_Volga_Left", MarkerType.Attack, MarkerSize.Large);
				volga_2_marker = false;
			}
			if (m.volgaRight.Count > 0)
			{
				volgaRightMarker = this.objective.AddMarker("L_Volga_Right", MarkerType.Attack, MarkerSize.Large);
				volga_1_marker = false;
			}
			volga_marker = true;
		}
        else
        {
			Volga = this.objective.AddMarker("L_Obj3_Volga", MarkerType.Attack, MarkerSize.Large);
		}
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL == 0UL)
        {
			if (m.volgaLeft.Count <= 0 && m.volgaRight.Count <= 0)
			{
				if (m.obj2Done)
                {
					MissionChatter(Portrait.GE_Commander, "ge05_cmdr14", 0f, 2f, MissionVoiceMode.Normal);
				}
                else
                {
					MissionChatter(Portrait.GE_Commander, "cmd_generic02", 0f, 2f, MissionVoiceMode.Normal);

				}
				

				// If the swap never happened, the single Volga marker is still up and is removed
				// here.
				if (m.volga_Triggered == false)
				{
					Volga.Destroy();
				}

				SetObjectiveSuccess();
				m.obj3Done = true;
				DestroyObjective();
			}



			if (m.volga_Triggered & volga_marker == false)
			{
				volga_marker = true;
				Volga.Destroy();
				if (m.volgaRight.Count > 0)
				{
					volgaRightMarker = this.objective.AddMarker("L_Volga_Right", MarkerType.Attack, MarkerSize.Large);
					volga_1_marker = false;
				}
				if (m.volgaLeft.Count > 0)
				{
					volgaLeftMarker = this.objective.AddMarker("L_Volga_Left", MarkerType.Attack, MarkerSize.Large);
					volga_2_marker = false;
				}
			}
		}
		


	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (m.volgaRight.Count <= 0 && volga_1_marker == false)
		{
			volga_1_marker = true;
			volgaRightMarker.Destroy();
		}
		if (m.volgaLeft.Count <= 0 && volga_2_marker == false)
		{
			volga_2_marker = true;
			volgaLeftMarker.Destroy();
		}
		
	}
}
