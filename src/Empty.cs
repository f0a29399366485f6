/*
 * Placeholder mission that only logs a line at start.
 */
using UnityEngine;

public class Empty : Mission
{
	internal override void OnStart()
	{
		Debug.Log("It's working!");
	}
	
	protected override void OnServerUpdate()
	{	
	}
}
