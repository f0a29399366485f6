using UnityEngine;
using Kite;

public class RescueTowingCommandQueueTest : MonoBehaviour
{
    public Unit recoveryUnitGO;
    public Unit unitToRecoverGO;
    
    public Transform towTo;
    public Transform returnTo;


    private ServerUnit recoveryUnit;
    private ServerUnit unitToRecover;

    void Update()
    {
        recoveryUnit = recoveryUnitGO.serverUnit;
        unitToRecover = unitToRecoverGO.serverUnit;

        if (Input.GetKeyDown(KeyCode.L))
        {
            // Only this first command lacks the QueueCommand flag and passes true. The next three
            // set the flag and pass false.
            UnitCommand command = new UnitCommand(UnitCommandType.RequestRescueTow);
            command.targetUnit = unitToRecover;
            recoveryUnit.ExecuteCommand(command, true);

            // Each order gets a fresh UnitCommand, so setting fields here never changes a command
            // already handed to ExecuteCommand.
            command = new UnitCommand(UnitCommandType.MoveToPoint);
            command.targetPoint = towTo.position;
            command.flags |= CommandFlags.QueueCommand;
            recoveryUnit.ExecuteCommand(command, false);

            command = new UnitCommand(UnitCommandType.RescueUnTow);            
            command.flags |= CommandFlags.QueueCommand;
            recoveryUnit.ExecuteCommand(command, false);

            command = new UnitCommand(UnitCommandType.MoveToPoint);
            command.targetPoint = returnTo.position;
            command.flags |= CommandFlags.QueueCommand;
            recoveryUnit.ExecuteCommand(command, false);
        }
        else if (Input.GetKeyDown(KeyCode.I))
        {
            recoveryUnit.InternalStopCommand();
        }
    }

   
}
