/*
 * Popup for picking which players, and optionally which unit group types, the skirmish debug UI
 * shows. Each Show overload resets the selectors, fills them from the given players and filter,
 * and makes the popup visible. Closing writes the choices back to SkirmishDebugUI, runs the
 * caller's callback and hides the popup again. Selector records are plain strings that get parsed
 * back into enum values, so record labels must match enum names.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SkirmishDebugFilter : MonoBehaviour
{
    public MultiSelector team1PlayerSelector;
    public MultiSelector team2PlayerSelector;
    public MultiSelector unitGroupSelector;

    public bool ShowingUnitGroupFilter { get; private set; }

    /// <summary>
    /// Callback from the latest Show, called on close after the new selection has been stored.
    /// </summary>
    private System.Action filterSelected;

    /// <summary>
    /// Clears all three selectors and hides both the group selector and the popup; every Show calls
    /// it first, so the overloads must activate what they need afterwards.
    /// </summary>
    private void Reset()
    {
        team1PlayerSelector.Reset();
        team2PlayerSelector.Reset();
        unitGroupSelector.Reset();
        unitGroupSelector.gameObject.SetActive(false);
        ShowingUnitGroupFilter = false;
        gameObject.SetActive(false);
    }

    public void Show(List<Player> allPlayers, List<Player> selectedPlayers, UnitGroupFilter unitGroupFilter, System.Action filterSelected)
    {
        // Stored before Reset, which leaves it untouched.
        this.filterSelected = filterSelected;
        Reset();

        // Maps each supported type name to whether it is enabled now, which gives the selector its
        // initial tick state.
        var unitGroupRecords = new Dictionary<string, bool>();
        var typeFilters = unitGroupFilter.GetSupportedGroupTypes();
        foreach (var typeFilter in typeFilters)
        {
            unitGroupRecords.Add(typeFilter, unitGroupFilter.IsTypeFilterOn(typeFilter));
        }
        unitGroupSelector.Initialize("Group Types", unitGroupRecords);

        ShowingUnitGroupFilter = true;
        unitGroupSelector.gameObject.SetActive(true);
        InitTeamPlayers(allPlayers, selectedPlayers);
        gameObject.SetActive(true);
    }

    public void Show(List<Player> allPlayers, List<Player> selectedPlayers, System.Action filterSelected)
    {
        this.filterSelected = filterSelected;
        Reset();
        InitTeamPlayers(allPlayers, selectedPlayers);
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        Reset();
        gameObject.SetActive(false);
    }

    private void InitTeamPlayers(List<Player> allPlayers, List<Player> selectedPlayers)
    {
        var team1 = new Dictionary<string, bool>();
        var team2 = new Dictionary<string, bool>();
        foreach (var player in allPlayers)
        {
            // Records are keyed by the player's ident text; a second player with the same text is
            // skipped, and players on other teams appear in neither list.
            var playerName = player.ident.ToString();
            switch (player.team)
            {
                case TeamId.Team1:
                    if (!team1.ContainsKey(playerName))
                    {
                        team1.Add(playerName, selectedPlayers.Contains(player));
                    }
                    break;
                case TeamId.Team2:
                    if (!team2.ContainsKey(playerName))
                    {
                        team2.Add(playerName, selectedPlayers.Contains(player));
                    }
                    break;
            }
        }
        team1PlayerSelector.Initialize("Team 1", team1);
        team2PlayerSelector.Initialize("Team 2", team2);
    }

    private List<Player> GetSelectedPlayers()
    {
        var playerIndexes = new List<Player>();
        // Union drops names ticked in both selectors. Enum.Parse throws for any name that is not a
        // PlayerId member, so the labels built in InitTeamPlayers must be PlayerId names.
        var playerNames = team1PlayerSelector.GetSelectedRecords().Union(team2PlayerSelector.GetSelectedRecords());
        foreach (var name in playerNames)
        {
            var playerId = (PlayerId)System.Enum.Parse(typeof(PlayerId), name);
            playerIndexes.Add(GameLogic.instance.GetPlayer(playerId));
        }
        return playerIndexes;
    }

    private List<UnitGroup.UnitGroupType> GetSelectedUnitGroupTypes()
    {
        var unitGroupTypes = new List<UnitGroup.UnitGroupType>();
        var typeNames = unitGroupSelector.GetSelectedRecords();
        foreach (var name in typeNames)
        {
            // Enum.Parse throws for a name that is not a UnitGroupType member.
            var unitGroupType = (UnitGroup.UnitGroupType)System.Enum.Parse(typeof(UnitGroup.UnitGroupType), name);
            unitGroupTypes.Add(unitGroupType);
        }
        return unitGroupTypes;
    }

    public void OnCloseButton()
    {
        SkirmishDebugUI.instance.SelectedPlayers = GetSelectedPlayers();
        // Group filters change only when this popup showed the group selector; the player-only
        // Show leaves them as they were.
        if (ShowingUnitGroupFilter)
        {
            SkirmishDebugUI.instance.unitGroupFilter.SetFilters(unitGroupSelector.GetSelectedRecords());
        }
        if (filterSelected != null)
        {
            filterSelected();
        }
        // Reset runs last, after the callback, so the popup ends hidden.
        Reset();
    }

    /// <summary>
    /// Holds the active group types as enum lists for the Normal and Classic game types; the game
    /// type fixed at construction decides which list is read and written.
    /// </summary>
    public class UnitGroupFilter
    {
        public List<UnitGroup.UnitGroupType> filteredUnitGroupTypes = new List<UnitGroup.UnitGroupType>();
        internal List<ClassicSkirmishAI.SkirmishGroupType> filteredClassicGroupTypes = new List<ClassicSkirmishAI.SkirmishGroupType>();

        private GameType gameType;

        public UnitGroupFilter(GameType gameType)
        {
            this.gameType = gameType;
            // Normal starts with Freelancer, Scout, Support and Helper on, while Defender is
            // offered by GetSupportedGroupTypes but starts off. Classic starts with every
            // SkirmishGroupType on, and other game types start with both lists empty.
            switch (gameType)
            {
                case GameType.Normal:
                    filteredUnitGroupTypes = new List<UnitGroup.UnitGroupType>
                    {
                        UnitGroup.UnitGroupType.Freelancer,
                        UnitGroup.UnitGroupType.Scout,
                        UnitGroup.UnitGroupType.Support,
                        UnitGroup.UnitGroupType.Helper
                    };
                    break;
                case GameType.Classic:
                    foreach (System.Object groupType in System.Enum.GetValues(typeof(ClassicSkirmishAI.SkirmishGroupType)))
                    {
                        filteredClassicGroupTypes.Add((ClassicSkirmishAI.SkirmishGroupType)groupType);
                    }
                    break;
            }
        }

        public void SetFilters(List<string> selectedRecords)
        {
            // Both lists are emptied first, so an empty selection turns every type off.
            filteredUnitGroupTypes.Clear();
            filteredClassicGroupTypes.Clear();
            foreach (var typeName in selectedRecords)
            {
                switch (gameType)
                {
                    case GameType.Normal:
                        var unitGroupType = (UnitGroup.UnitGroupType)System.Enum.Parse(typeof(UnitGroup.UnitGroupType), typeName);
                        filteredUnitGroupTypes.Add(unitGroupType);
                        break;
                    case GameType.Classic:
                        var groupType = (ClassicSkirmishAI.SkirmishGroupType)System.Enum.Parse(typeof(ClassicSkirmishAI.SkirmishGroupType), typeName);
                        filteredClassicGroupTypes.Add(groupType);
                        break;
                }
            }
        }

        public List<string> GetSupportedGroupTypes()
        {
            var groupTypes = new List<string>();
            // The names follow the lobby's current game type, not the type stored in this filter.
            switch (Multiplayer.instance.lobbySettings.gameType)
            {
                case GameType.Normal:
                    groupTypes = new List<string>
                    {
                        UnitGroup.UnitGroupType.Freelancer.ToString(),
                        UnitGroup.UnitGroupType.Scout.ToString(),
                        UnitGroup.UnitGroupType.Defender.ToString(),
                        UnitGroup.UnitGroupType.Support.ToString(),
                        UnitGroup.UnitGroupType.Helper.ToString()
                    };
                    break;
                case GameType.Classic:
                    foreach (System.Object groupType in System.Enum.GetValues(typeof(ClassicSkirmishAI.SkirmishGroupType)))
                    {
                        groupTypes.Add(groupType.ToString());
                    }
                    break;
            }
            return groupTypes;
        }

        public bool IsTypeFilterOn(SkirmishAI.GroupInfoBase groupInfo)
        {
            switch (gameType)
            {
                case GameType.Normal:
                    // Both cases match through the type's name, so the string overload below makes
                    // the decision.
                    return IsTypeFilterOn(groupInfo.unitGroup.type.ToString());
                case GameType.Classic:
                    return IsTypeFilterOn((groupInfo as ClassicSkirmishAI.GroupInfo).groupType.ToString());
                default:
                    return false;
            }
        }

        public bool IsTypeFilterOn(string typeFilter)
        {
            switch (gameType)
            {
                case GameType.Normal:
                    // Compares enum names with the given text, case-sensitively; for game types
                    // other than Normal or Classic, every type counts as off.
                    return filteredUnitGroupTypes.Any(g => g.ToString().Equals(typeFilter));
                case GameType.Classic:
                    return filteredClassicGroupTypes.Any(g => g.ToString().Equals(typeFilter));
                default:
                    return false;
            }
        }

    }
}
