/*
 * Tracks the first AL03 objective. Each wipe of one of three marked enemy groups removes its
 * marker and raises stateObj1 from 1, and at 4 the objective succeeds. When the next commander
 * line ends, AL03_Obj2 replaces this objective.
 */
using System;

[Serializable]
public class AL03_Obj1 : ObjectiveLogic
{
  private int stateObj1;
  private readonly Marker[] markerObj1 = new Marker[3];

  public override void OnStart()
  {
    this.stateObj1 = 1;
    this.markerObj1[0] = this.objective.AddMarker("L_obj1a", MarkerType.Attack, MarkerSize.Large);
    this.markerObj1[1] = this.objective.AddMarker("L_obj1b", MarkerType.Attack, MarkerSize.Large);
    this.markerObj1[2] = this.objective.AddMarker("L_obj1c", MarkerType.Attack, MarkerSize.Large);
  }

  public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
  {
    string name = wipedGroup.name;
    if (name == "G_ge_E_obj-a")
    {
      this.markerObj1[0].Destroy();
      ++this.stateObj1;
    }
    else if (name == "G_ge_E_obj-b")
    {
      this.markerObj1[1].Destroy();
      ++this.stateObj1;
    }
    else if (name == "G_ge_E_obj-c")
    {
      this.markerObj1[2].Destroy();
      ++this.stateObj1;
    }
    if (this.stateObj1 != 4)
      return;
    // Moving to 5 keeps later wipes from reaching success again and sets the state that
    // OnChatterEnded waits for.
    this.stateObj1 = 5;
    this.SetObjectiveSuccess();
    this.MissionChatter(Portrait.US_Commander, "al03_cad_cpt03", 0.0f, 2f, MissionVoiceMode.Normal);
  }

  public override void OnChatterEnded()
  {
    if (this.stateObj1 != 5)
      return;
    this.CreateObjective<AL03_Obj2>("al03_obj02");
    this.DestroyObjective();
  }
}
