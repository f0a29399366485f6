/*
 * Drives a truck and a miner unit through a repeating mine-laying cycle: drive along a path, stop,
 * unload the miner, lay three mines around the truck, reload and drive again. The owner constructs
 * it, calls StartMineOperation to begin, feeds Update with the server frame count and forwards
 * unit deaths to OnUnitDied. Update counts a timer down every 20 frames and switches phase when
 * the timer hits zero, while a command completion callback starts the next cycle. The operation
 * ends when either unit dies or the mine budget would be exceeded, and it can optionally send the
 * truck to a fallback location.
 */
using Kite;
using Vec3 = UnityEngine.Vector3;

public class MineOperation
{
    private ServerUnit truck;
    private ServerUnit miner;
    private string minerPathName;
    /// <summary>
    /// Countdown in 20-frame ticks. Update changes phase only when it reaches exactly zero.
    /// </summary>
    private int timer;
    private MinerOperationState minerOperationState;
    /// <summary>
    /// Mines issued so far, always in steps of three, compared with mineResource before every
    /// cycle.
    /// </summary>
    private int minesLayed;
    private int mineResource;
    private Location fallBackLocation;

    public MineOperation() { }
    public MineOperation(ServerUnit truck, ServerUnit miner, string pathName, int mineResource = 25, Location fallBackLocation = null)
    {
        this.truck = truck;
        this.miner = miner;
        minerPathName = pathName;
        this.mineResource = mineResource;
        this.fallBackLocation = fallBackLocation;
    }

    public void Update(ulong serverFrameCount)
    {
        // One tick per 20 frames, so a timer of 5 lasts 100 frames.
        if (serverFrameCount % 20 == 0)
        {
            // Start means StartMineOperation has not been called yet. Ended is final, and nothing
            // here restarts it.
            if (minerOperationState == MinerOperationState.Start || minerOperationState == MinerOperationState.Ended)
            {
                return;
            }

            timer--;
            if (timer == 0)
            {
                if (minerOperationState == MinerOperationState.LayingDownMines)
                {
                    StartLayingDownMines();
                }
                else if (minerOperationState == MinerOperationState.OnTheMove)
                {
                    StopTheTruck();
                }
            }
        }
    }

    private void FallBackToFinalLocation()
    {
        if (truck.crewManager.units.Contains(miner))
        {
            Mission.instance.MoveToLocation(truck, fallBackLocation.locationName, MoveMode.Normal);
        }
        else
        {
            UnitCommand c = new UnitCommand(UnitCommandType.LoadUnit);
            c.targetUnit = truck;
            c.CompletionDelegate += (ServerUnit a, UnitCommand b) =>
            {
                Mission.instance.MoveToLocation(truck, fallBackLocation.locationName, MoveMode.Normal);
            };
            miner.ExecuteCommand(c, true);
        }
    }

    public void StartMineOperation()
    {
        if (minerOperationState == MinerOperationState.Ended)
        {
            return;
        }

        // With the default budget of 25, eight rounds lay 24 mines. The ninth check sees 24 + 3 =
        // 27 > 25 and stops, so the leftover mine is never laid.
        if (minesLayed + 3 > mineResource)      //if we want to lay 3 more, will there be enough
        {
            UnityEngine.Debug.Log(string.Format("{0} has reached mine limit!", truck.name));
            if (fallBackLocation != null)
            {
                FallBackToFinalLocation();
            }
            StopMineOperation();
            return;
        }

        minerOperationState = MinerOperationState.OnTheMove;

        // The truck drives for 20 to 40 ticks, roughly 400 to 800 frames, before Update stops it.
        timer = ServerRandom.Range(20, 40);
        // If the miner is not aboard, it is ordered to load first, and the drive starts from the
        // load command's completion callback.
        if (truck.crewManager.units.Contains(miner))
        {
            Mission.instance.MoveOnPath(truck, minerPathName, MoveMode.Normal);
        }
        else
        {
            UnitCommand c = new UnitCommand(UnitCommandType.LoadUnit);
            c.targetUnit = truck;
            c.CompletionDelegate += (ServerUnit a, UnitCommand b) =>
            {
                Mission.instance.MoveOnPath(truck, minerPathName, MoveMode.Normal);
            };
            miner.ExecuteCommand(c, true);
        }
    }

    private void StopMineOperation()
    {
        UnityEngine.Debug.Log("Mining operation stopped!");
        minerOperationState = MinerOperationState.Ended;
    }

    private void StartLayingDownMines()
    {
        // Gives the miner exactly three mines for the three LayMine commands below.
        miner.state.resources.mine = 3;
        minesLayed += 3;

        BlockMap.EBlockFlag bf = BlockMap.EBlockFlag.RestrictInfantry
            | BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.Dynamic;
        float mineRadius = 2f;

        UnitCommand c1 = new UnitCommand(UnitCommandType.LayMine);
        // Each target is a random point 10 to 15 away from the truck, moved to the nearest spot
        // where a mine of radius 2 fits under the given block flags.
        c1.targetPoint = BlockMap.FindNearestValidPoint(ServerRandom.PosAround(truck.ServerPosition, 10, 15), mineRadius, bf, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap);

        UnitCommand c2 = new UnitCommand(UnitCommandType.LayMine);
        c2.targetPoint = BlockMap.FindNearestValidPoint(ServerRandom.PosAround(truck.ServerPosition, 10, 15), mineRadius, bf, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap);

        UnitCommand c3 = new UnitCommand(UnitCommandType.LayMine);
        c3.targetPoint = BlockMap.FindNearestValidPoint(ServerRandom.PosAround(truck.ServerPosition, 10, 15), mineRadius, bf, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap);
        // Only the last command's completion starts the next cycle. Meanwhile the timer runs below
        // zero, so Update does not fire again until StartMineOperation resets it.
        c3.CompletionDelegate += (a, b) => StartMineOperation();


        miner.ExecuteCommand(c1, true);
        miner.QueueCommand(c2);
        miner.QueueCommand(c3);
    }

    private void StopTheTruck()
    {
        // Gives the stop and the unload 5 ticks (100 frames) before the miner starts laying mines.
        minerOperationState = MinerOperationState.LayingDownMines;
        timer = 5;

        UnitCommand c1 = new UnitCommand(UnitCommandType.Stop);
        UnitCommand c2 = new UnitCommand(UnitCommandType.UnloadPassengers);
        
        truck.ExecuteCommand(c1, true);
        truck.QueueCommand(c2);
    }

    public void OnUnitDied(ServerUnit unit)
    {
        if (minerOperationState == MinerOperationState.Ended)
        {
            return;
        }
        // Either unit dying ends the operation, and any later callback that calls
        // StartMineOperation then returns at once.
        if (truck == unit || miner == unit)
        {
            StopMineOperation();
        }
    }

    enum MinerOperationState
    {
        Start,
        OnTheMove,
        LayingDownMines,
        Ended
    }
}
