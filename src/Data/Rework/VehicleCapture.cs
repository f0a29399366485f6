/*
 * Tracks one attempt to seize a vehicle with a set of crew candidates sent from a unit group. Each
 * finished load command calls OnLoadCommandFinalized, which counts loads and marks the capture
 * finished once every living candidate has loaded or the vehicle stops being capturable. Finalize
 * then acts for the capturing player in one of three ways. It can ask an APC to tow a towed light
 * vehicle, hand a stationary vehicle's crew back to the group through FinalizeStationaryCapture,
 * or add a mobile vehicle to the group and reissue the group's current command to it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Data.Rework {
    public class VehicleCapture {
        private int loadedUnitCount;
        private bool isFinished;

        public VehicleCapture(UnitGroup groupToSend, List<ServerUnit> crewCandidates, ServerUnit vehicleToCapture) {
            GroupToSend = groupToSend;
            CrewCandidates = crewCandidates;
            VehicleToCapture = vehicleToCapture;
        }


        public bool IsAnyCrewCandidatesAlive => CrewCandidates.Count(c => c.IsAlive()) > 0;

        /// <summary>
        /// A capture stays valid only while it is unfinished, the vehicle exists and lives, at
        /// least one candidate lives, and no candidate is in a unit group; a single grouped
        /// candidate is enough to make it invalid.
        /// </summary>
        public bool IsValid => !isFinished && VehicleToCapture != null && VehicleToCapture.IsAlive() &&
                               IsAnyCrewCandidatesAlive && !DoCandidatesHaveUnitGroup;


        public bool DoCandidatesHaveUnitGroup => CrewCandidates.Any(c => c.unitGroup != null);

        public bool IsStationary {
            get {
                if (VehicleToCapture == null)
                    return false;

                // Towed prototypes count as stationary even while moving, so Finalize sends them
                // down the stationary path unless APC towing is chosen first.
                return VehicleToCapture.prototype.IsTowed() || VehicleToCapture.IsStationaryOrAbandoned();
            }
        }

        public bool IsPlannedToBeTowed { get; set; }

        public List<ServerUnit> CrewCandidates { get; private set; }

        public UnitGroup GroupToSend { get; private set; }

        public ServerUnit VehicleToCapture { get; private set; }

        public UnitCommand IssuedCommand { get; private set; }

        public TowingAPC TowedByAPC { get; private set; }

        /// <summary>
        /// Each call adds one to loadedUnitCount, and the capture finishes once that count reaches
        /// the number of candidates alive at that moment. Example: with three candidates, one of
        /// whom has died, the second load finishes it. It also finishes at once if no candidate
        /// lives, the vehicle is gone, or the vehicle is held by a player other than the executor's
        /// and is not abandoned.
        /// </summary>
        public void OnLoadCommandFinalized(ServerUnit executor, UnitCommand command) {
            IssuedCommand = command;
            loadedUnitCount++;
            List<ServerUnit> aliveCrews = CrewCandidates.Where(c => !c.isDead).ToList();
            if (aliveCrews.Count <= 0 || VehicleToCapture == null || VehicleToCapture.IsDeadOrDestroyed ||
				(!VehicleToCapture.IsAbandoned() && VehicleToCapture.state.player != executor.state.player))
            {
                Finish(command);
                return;
            }

            if (loadedUnitCount < aliveCrews.Count)
                return;

            Finish(command);
        }

        /// <summary>
        /// Unsubscribing from the command's finalize delegate stops later completions of the same
        /// command from being counted, and isFinished makes IsValid false.
        /// </summary>
        private void Finish(UnitCommand command) {
            if (command.FinalizeDelegate != null) {
                command.FinalizeDelegate -= OnLoadCommandFinalized;
            }

            isFinished = true;
        }

        /// <summary>
        /// Acts only when a group exists and the vehicle is alive, not abandoned and now owned by
        /// the given player, meaning the capture has succeeded.
        /// </summary>
        public void Finalize(PlayerId player) {
            bool isValidTarget = VehicleToCapture != null && VehicleToCapture.IsAlive() &&
                                 !VehicleToCapture.IsAbandoned() && VehicleToCapture.state.player == player;

            if (GroupToSend == null || !isValidTarget)
                return;

            bool towingHasBeenAssigned = TowedByAPC != null && TowedByAPC.IsTowingActive;

            // APC help is wanted only for towed prototypes below the Heavy towing class, when the
            // group has an APC towing helper and the vehicle already has at least two active crew.
            bool needsHelpFromAPCTowing = VehicleToCapture.Prototype.IsTowed() &&
                                          VehicleToCapture.Prototype.towingClass != TowingClass.Heavy &&
                                          GroupToSend.APCTowing != null &&
                                          VehicleToCapture.CrewManager.GetActiveCrewNumber() >= 2;
            
            // When towing is needed but not yet active, the closest free APC is tried. The vehicle
            // gets the group's current command whether or not an APC was found, and the capture is
            // then closed through Finish.
            if (!towingHasBeenAssigned && needsHelpFromAPCTowing) {
                if (needsHelpFromAPCTowing) {
                    TowingAPC towingApc = GroupToSend.APCTowing.TryGetClosestAPCForTowableIfFree(VehicleToCapture);
                    if (towingApc != null) {
                        towingHasBeenAssigned = towingApc.AssignTowable(VehicleToCapture);
                        if (towingHasBeenAssigned)
                            TowedByAPC = towingApc;
                    }
                }

                GroupToSend.ExecuteCurrentCommandOnNewUnit(VehicleToCapture);
                if (IssuedCommand != null)
                    Finish(IssuedCommand);
                
            }
            else if (IsStationary) {
                FinalizeStationaryCapture(GroupToSend);
            }
            else {
                // The membership check avoids adding the vehicle to the group twice before it
                // receives the group's current command.
                if (!GroupToSend.HasUnit(VehicleToCapture))
                    GroupToSend.AddUnit(VehicleToCapture, true);

                GroupToSend.ExecuteCurrentCommandOnNewUnit(VehicleToCapture);
            }
        }

        /// <summary>
        /// Returns early while an assigned APC is still driving toward the vehicle, which leaves
        /// the capture pending. Otherwise it drops this capture from the owner's pending list,
        /// moves each candidate out of the vehicle and back into the crew group, and finally
        /// removes the vehicle from its own group.
        /// </summary>
        public void FinalizeStationaryCapture(UnitGroup crewUnitGroup) {
            if (TowedByAPC != null && TowedByAPC.ApcOnWayToTowable)
                return;

            VehicleToCapture.GetPlayer().PendingVehicleCaptures.Remove(this);

            bool hasStolenVehicleLifeEnded = VehicleToCapture == null || VehicleToCapture.IsDeadOrDestroyed;

            foreach (ServerUnit capturer in CrewCandidates) {
                if (capturer == null)
                    continue;

                bool isLifeOver = capturer.IsDeadOrDestroyed;

                // Unloading happens only when both the candidate and the vehicle still live. The
                // remove-then-add below re-registers each living candidate so the current command
                // is reissued to it, while dead candidates are only removed.
                if (!isLifeOver && !hasStolenVehicleLifeEnded) {
                    VehicleToCapture.CrewManager.UnloadUnit(capturer);
                }

                if (crewUnitGroup.HasUnit(capturer)) {
                    crewUnitGroup.RemoveUnit(capturer);
                }

                if (!isLifeOver) {
					crewUnitGroup.AddUnit(capturer, true);
					crewUnitGroup.ExecuteCurrentCommandOnNewUnit(capturer);
                }
            }

            if (VehicleToCapture.unitGroup != null && VehicleToCapture.unitGroup.HasUnit(VehicleToCapture))
                VehicleToCapture.unitGroup.RemoveUnit(VehicleToCapture);
        }
    }
}
