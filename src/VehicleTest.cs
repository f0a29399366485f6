/*
 * Logs unit deaths, location entries and location exits with the unit type. When a unit enters
 * Target Location 3, its hp is set to 0.1.
 */
using UnityEngine;

public class VehicleTest : Mission
 {
     internal override void OnStart()
     {
         Debug.Log("OnStartGame()");
     }
 
     internal override void OnUnitDied(ServerUnit unit)
     {
         Debug.Log("OnUnitDied: " + unit.GetUnitType() + "\n");
     }
 
     internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
     {
         Debug.Log("OnUnitEnterLocation: " + unit.GetUnitType());
 
         if(locationName == "Target Location 3")
         {
             // The location name must match exactly; entering any other location only logs.
             unit.state.hp = 0.1f;
         }
     }
 
     internal override void OnUnitLeftLocation(string locationName, ServerUnit unit)
     {
         Debug.Log("OnUnitLeftLocation: " + unit.GetUnitType());
     }
 
     protected override void OnServerUpdate()
     {
 
     }
 }
