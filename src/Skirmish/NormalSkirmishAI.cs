/*
 * Runs one computer team in a domination game from repeated server calls. ServerUpdate subtracts
 * 0.05 from two timers on each call. When the first runs out, UpdateGroupTargets sends each group
 * with live units toward a capture point; when the second runs out, TryToPurchase gives each
 * computer player one weighted, affordable purchase for its main group. The flags list is filled
 * once in the constructor and groups arrive through AddUnitGroup. ServerStart fills AIPlayers and
 * buyingPreferenceInfos, so no player buys before it runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kite;
using UnityEngine;

/// <summary>
/// The computer team of a domination (Normal) game: its groups take the capture points (flags)
/// nearest to them that the team does not hold, defender groups hold the flag next to them, and
/// each computer player buys units at a captured factory from the purchase tier that its flags,
/// prestige and unit count reach.
/// </summary>
public class NormalSkirmishAI : SkirmishAI
{
	/// <summary>
	/// Wraps one capturable unit. Tier counts and the held count in the info text use only entries
	/// with IsRealFlag set, while targeting uses all of them.
	/// </summary>
	internal class FlagInfo : CapturableInfo
	{
		/// <summary>
		/// A capture point proper, as opposed to a capturable factory or supply depot.
		/// </summary>
		internal bool IsRealFlag { get { return unit.prototype.subtype == Subtype.Captureable; } }
	}

	/// <summary>
	/// Per-group state kept in allGroups. The targetCapturable set by IssueFlagCommand is what
	/// later passes read, both to keep a group's target and to steer other groups away from it.
	/// </summary>
	internal class GroupInfo : GroupInfoBase
	{
		internal GroupInfo(UnitGroup unitGroup) : base(unitGroup) { }

		internal bool IsDefender { get { return unitGroup.type == UnitGroup.UnitGroupType.Defender; } }

		/// <summary>
		/// The restrictions of the kinds of units in the group, e.g. RestrictLightVehicle for a group of light vehicles only.
		/// </summary>
		internal BlockMap.EBlockFlag movementFlags
		{
			get
			{
				// An empty group yields None; otherwise a bit is set if any unit's movement flags
				// carry it within RestrictAll.
				BlockMap.EBlockFlag flags = BlockMap.EBlockFlag.None;
				foreach (ServerUnit unit in unitGroup.units)
					flags |= Path.GetMovementFlags(unit) & BlockMap.EBlockFlag.RestrictAll;
				return flags;
			}
		}

		/// <summary>
		/// Sends the group to take the flag, or to hold it when its team already owns it.
		/// </summary>
		internal UnitGroup.GroupAICommand IssueFlagCommand(FlagInfo flag, bool withMove)
		{
			// The owning team is looked up from this group's player id rather than taken from the
			// AI's Team.
			bool owned = IsOwnedBy(flag, MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(playerId));
			// For example, an owned flag with withMove true gives DefendFlagWithMove, and an
			// unowned flag with withMove false gives CaptureFlag.
			UnitGroup.GroupAICommandType type = owned
				? (withMove ? UnitGroup.GroupAICommandType.DefendFlagWithMove : UnitGroup.GroupAICommandType.DefendFlag)
				: (withMove ? UnitGroup.GroupAICommandType.CaptureFlagWithMove : UnitGroup.GroupAICommandType.CaptureFlag);
			var command = new UnitGroup.GroupAICommand(type) { targetUnit = flag.unit, targetPoint = flag.unit.ServerPosition };
			unitGroup.ExecuteCommand(command);
			// Recorded so UpdateGroupTargets can tell whether the group still pursues this flag
			// and other groups can avoid it.
			targetCapturable = flag;
			return command;
		}
	}

	internal class PurchaseCandidate
	{
		internal DominationUnitPreference unitPreference;
		internal MultiplayerPrototype.FactoryItem item;
	}

	/// <summary>
	/// What a computer player means to buy next, and for which group.
	/// </summary>
	internal class BuyingPreferenceInfo
	{
		/// <summary>
		/// TryToPurchase fills these even when nothing is bought, so ToString shows the last
		/// intended buy; item stays null when no matching item was affordable.
		/// </summary>
		internal PurchaseCandidate CurrentCandidate;
		internal string CurrentCandidateTargetGroupName = string.Empty;
		internal int purchases;

		public override string ToString()
		{
			// For example, no candidate after three purchases reads "No candidate (3 bought)".
			if (CurrentCandidate == null)
				return "No candidate (" + purchases + " bought)";
			return CurrentCandidate.unitPreference.type + " (" + CurrentCandidate.unitPreference.quality + ") for " + CurrentCandidateTargetGroupName
				+ (CurrentCandidate.item != null ? ": " + CurrentCandidate.item.Name + " at " + CurrentCandidate.item.price : string.Empty) + " (" + purchases + " bought)";
		}
	}

	/// <summary>
	/// Counted in the 0.05 steps ServerUpdate subtracts: a target pass every 20 calls and a
	/// purchase round every 200.
	/// </summary>
	const float updateInterval = 1f;
	const float purchaseInterval = 10f;

	internal ObservableList<GroupInfo> allGroups = new ObservableList<GroupInfo>();
	internal List<FlagInfo> flags = new List<FlagInfo>();
	/// <summary>
	/// One entry per computer player, created in ServerStart; TryToPurchase indexes it directly, so
	/// it is only called for players in AIPlayers.
	/// </summary>
	internal Dictionary<Player, BuyingPreferenceInfo> buyingPreferenceInfos = new Dictionary<Player, BuyingPreferenceInfo>();

	float timeToNextUpdate;
	float timeToNextPurchase;

	internal NormalSkirmishAI(TeamId team, List<UnitGroup> unitGroups) : base(team)
	{
		// This class adds flags only here, so capturable units that become active later are not
		// targeted.
		foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
		{
			if (unit.IsCaptureableInCurrentGameMode())
				flags.Add(new FlagInfo { unit = unit });
		}
		// AIPlayers starts empty and is filled in ServerStart.
		AIPlayers = new List<Player>();
		InitializeGroupInfos(allGroups);
		AddUnitGroups(unitGroups);
	}

	public override GameType GameType { get { return GameType.Normal; } }

	public override List<ServerUnit> GetCapturableUnits()
	{
		return flags.Select(f => f.unit).ToList();
	}

	public override List<CapturableInfo> GetCapturables()
	{
		return flags.Cast<CapturableInfo>().ToList();
	}

	/// <summary>
	/// Owned means the flag's player exists, is not neutral, is on the given team, and the capture
	/// is complete. A flag at captureState 0.6 therefore counts as not owned, even for its
	/// capturer.
	/// </summary>
	static bool IsOwnedBy(CapturableInfo flag, TeamId team)
	{
		var logic = MonoBehaviourSingleton<GameLogic>.instance;
		Player owner = logic.GetPlayer(flag.unit.state.player);
		return owner != null && owner.control != Player.ControlType.Neutral && logic.GetPlayerTeam(owner.ident) == team && flag.unit.state.captureState >= 1f;
	}

	/// <summary>
	/// Real capture points the team holds.
	/// </summary>
	internal int NumOfOwnedRealFlags
	{
		get { return flags.Count(f => f.IsRealFlag && IsOwnedBy(f, Team)); }
	}

	int GetPlayerFlagCount(Player player)
	{
		// Counts by the player's own id, so flags held by teammates are left out.
		return flags.Count(f => f.IsRealFlag && f.unit.state.player == player.ident && f.unit.state.captureState >= 1f);
	}

	internal override void AddUnitGroup(UnitGroup unitGroup)
	{
		base.AddUnitGroup(unitGroup);
		// The base class receives every group, but only non-Support groups are tracked here, and
		// each group only once.
		if (unitGroup.type == UnitGroup.UnitGroupType.Support || allGroups.Any(g => g.unitGroup == unitGroup))
			return;
		allGroups.Add(new GroupInfo(unitGroup));
	}

	internal override void ServerStart()
	{
		var logic = MonoBehaviourSingleton<GameLogic>.instance;
		// Starts at Easy and is raised to the highest aiStrength among the team's computer
		// players.
		AIStrength = Player.AIStrength.Easy;
		foreach (GroupInfo group in allGroups)
		{
			Player player = logic.GetPlayer(group.playerId);
			// Several groups of one player add that player only once; human, neutral and unknown
			// players are skipped.
			if (player == null || player.control != Player.ControlType.Computer || AIPlayers.Contains(player))
				continue;
			AIPlayers.Add(player);
			buyingPreferenceInfos[player] = new BuyingPreferenceInfo();
			if (player.aiStrength > AIStrength)
				AIStrength = player.aiStrength;
		}
		// The first Freelancer group is the main group, the same rule TryGetMainGroupInfoOfPlayer
		// uses.
		GroupInfo firstMain = allGroups.FirstOrDefault(g => g.unitGroup.type == UnitGroup.UnitGroupType.Freelancer);
		if (firstMain != null)
			FirstMainGroupStartingPosition = (Vec2)firstMain.unitGroup.transform.position;
		base.ServerStart();
		// Teams start a little apart so that they do not act in the same tick.
		timeToNextUpdate = (int)Team * 0.2f + 2f;
		// For example, team value 1 gives the first target pass at 2.2 and the first purchase at
		// 10.5; team 0 gives 2 and 10.
		timeToNextPurchase = (int)Team * 0.5f + purchaseInterval;
	}

	internal override void ServerUpdate()
	{
		base.ServerUpdate();
		timeToNextUpdate -= 0.05f;
		timeToNextPurchase -= 0.05f;
		if (timeToNextUpdate <= 0f)
		{
			// The timer is reset to the interval rather than added to, so any overshoot below zero
			// is dropped.
			timeToNextUpdate = updateInterval;
			UpdateGroupTargets();
		}
		if (timeToNextPurchase <= 0f)
		{
			timeToNextPurchase = purchaseInterval;
			foreach (Player player in AIPlayers)
				TryToPurchase(player);
		}
	}

	void UpdateGroupTargets()
	{
		foreach (GroupInfo group in allGroups)
		{
			// Groups without active units keep their old target untouched.
			if (group.unitGroup == null || group.unitGroup.GetActiveUnitCount(true) == 0)
				continue;
			var target = group.targetCapturable as FlagInfo;
			if (group.IsDefender)
			{
				// Defenders get a command only while they have no target, to the nearest flag of
				// any owner, and are left alone after that.
				if (target == null && flags.Count > 0)
					group.IssueFlagCommand(NearestFlag(group, flags), true);
				continue;
			}
			// A group keeps chasing its target until the team owns it; only then does it pick
			// another.
			if (target != null && !IsOwnedBy(target, Team))
				continue;
			// Flags the team lacks, the ones no other group goes for first.
			var wanted = flags.Where(f => !IsOwnedBy(f, Team) && (!group.preferInfantryUnits || f.isInfantryOnly)).ToList();
			// Flags another group already targets drop out; if every wanted flag is taken, the
			// group shares the nearest wanted one.
			var free = wanted.Where(f => !allGroups.Any(g => g != group && g.targetCapturable == f)).ToList();
			FlagInfo next = NearestFlag(group, free.Count > 0 ? free : wanted);
			// When the team owns every fitting flag, the group falls back to the nearest flag
			// overall, which IssueFlagCommand turns into a defend order.
			if (next == null)
				next = NearestFlag(group, flags);
			// Nothing is issued when the pick equals the current target, so groups are not
			// re-ordered each pass.
			if (next != null && next != target)
			{
				group.IssueFlagCommand(next, true);
				Log("Group " + group.unitGroup.name + " goes for " + next.unit.name);
			}
		}
	}

	static FlagInfo NearestFlag(GroupInfo group, List<FlagInfo> candidates)
	{
		// Straight-line ground-plane distance from the group centre. An empty list gives null, and
		// on a tie the earlier candidate wins because only a strictly smaller distance replaces
		// it.
		Vec2 from = group.unitGroup.center;
		FlagInfo nearest = null;
		float nearestDistance = float.MaxValue;
		foreach (FlagInfo flag in candidates)
		{
			float distance = ((Vec2)flag.unit.ServerPosition - from).magnitude;
			if (distance < nearestDistance)
			{
				nearest = flag;
				nearestDistance = distance;
			}
		}
		return nearest;
	}

	internal DominationAIBehaviour.PurchaseTierAIDescriptor GetCurrentTierForPlayer(Player player)
	{
		var behaviour = player.DominationAIBehaviour;
		if (behaviour == null || behaviour.purchaseTiers.Count == 0)
			return null;
		// The real-flag total is raised to at least 1, so a map without real flags passes 1, not
		// 0.
		return behaviour.GetCurrentTier(GetPlayerFlagCount(player), Mathf.Max(1, flags.Count(f => f.IsRealFlag)), player.prestige, player.GetAllUnitCount());
	}

	internal int GetCurrentTierIndexForPlayer(Player player)
	{
		var tier = GetCurrentTierForPlayer(player);
		// -1 stands for no behaviour or no tiers.
		return tier == null ? -1 : player.DominationAIBehaviour.purchaseTiers.IndexOf(tier);
	}

	internal string GetCurrentTierCalculationString(Player player, bool multiLine)
	{
		var behaviour = player.DominationAIBehaviour;
		if (behaviour == null)
			return string.Empty;
		return behaviour.GetCurrentTierDescription(GetPlayerFlagCount(player), Mathf.Max(1, flags.Count(f => f.IsRealFlag)), player.prestige, player.GetAllUnitCount(), multiLine);
	}

	/// <summary>
	/// Picks a unit kind from the tier's main group preferences by weight and buys the fitting
	/// factory item (the dearest for Expensive, else the cheapest) at a factory the team holds.
	/// </summary>
	void TryToPurchase(Player player)
	{
		var tier = GetCurrentTierForPlayer(player);
		var info = buyingPreferenceInfos[player];
		var main = TryGetMainGroupInfoOfPlayer(player);
		// No tier, no main group or no preferences means no purchase this round.
		if (tier == null || main == null || tier.mainGroupPreferences.Count == 0)
			return;
		int totalWeight = tier.mainGroupPreferences.Sum(p => p.weight);
		if (totalWeight <= 0)
			return;
		// For example, with weights 3 and 1, a roll of 2 stops at the first preference (2-3<0),
		// while a roll of 3 reaches the second (0-1<0). Last() is kept if the roll never drops
		// below zero.
		int roll = ServerRandom.Range(0, totalWeight);
		DominationUnitPreference preference = tier.mainGroupPreferences.Last();
		foreach (var candidate in tier.mainGroupPreferences)
		{
			roll -= candidate.weight;
			if (roll < 0)
			{
				preference = candidate;
				break;
			}
		}
		var type = preference.GetUnitType();
		// Only items of the chosen unit type the player can afford now, sorted cheapest first.
		var items = MultiplayerPrototype.instance.generals[player.safeGeneralIndex].GetCachedFactory()
			.Where(i => SkirmishOrderPrototype.GetSkirmishUnitTypeByProto(i.prototype) == type && i.price <= player.PrestigeAvailable)
			.OrderBy(i => i.price).ToList();
		// The candidate is recorded before checking items, so the info text shows the wanted type
		// even when nothing fits.
		info.CurrentCandidate = new PurchaseCandidate { unitPreference = preference };
		info.CurrentCandidateTargetGroupName = main.unitGroup.name;
		if (items.Count == 0)
			return;
		// For example, with affordable prices 200, 350 and 500, Expensive takes 500 and any other
		// quality takes 200.
		info.CurrentCandidate.item = preference.quality == SkirmishOrderPrototype.SkirmishUnitQuality.Expensive ? items.Last() : items.First();
		// The first fully captured factory of the team where this player may buy; which one
		// depends on the order of the active units.
		ServerUnit factory = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.FirstOrDefault(u =>
			u.prototype.factoryType != FactoryType.None && u.state.captureState >= 1f && u.team == Team && u.IsBuyingPossible(player.ident));
		if (factory == null)
			return;
		// Only when the factory accepts the item is the buy confirmed for the main group, counted,
		// and the preference's scout type rerolled.
		if (factory.PrepareItemToBuy(player, info.CurrentCandidate.item))
		{
			factory.ConfirmBuying(player.ident, main.unitGroup);
			info.purchases++;
			preference.RandomizeScoutType();
			Log(player.ident + " buys " + info.CurrentCandidate.item.Name + " at " + factory.name);
		}
	}

	/// <summary>
	/// The deliveries on their way to this team's computer players.
	/// </summary>
	internal List<ServerUnit.DeliveryInfo> GetPendingDeliveries()
	{
		var ids = AIPlayers.Select(p => p.ident).ToList();
		// Distinct removes repeated entries under default equality when several units list the
		// same delivery.
		return MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits
			.SelectMany(u => u.unitDeliveries.Values)
			.Where(d => ids.Contains(d.playerId)).Distinct().ToList();
	}

	internal override GroupInfoBase TryGetMainGroupInfoOfPlayer(Player player)
	{
		// Null when the player has no Freelancer group, which makes TryToPurchase skip that
		// player.
		return allGroups.FirstOrDefault(g => g.playerId == player.ident && g.unitGroup.type == UnitGroup.UnitGroupType.Freelancer);
	}

	public override string GetSkirmishInfoText()
	{
		var text = new StringBuilder();
		text.Append("Team: ").Append(Team).Append(" strength: ").Append(AIStrength).Append('\n');
		// The held count uses team ownership, and the total counts real flags only.
		text.Append("Flags held: ").Append(NumOfOwnedRealFlags).Append(" of ").Append(flags.Count(f => f.IsRealFlag)).Append('\n');
		foreach (Player player in AIPlayers)
			text.Append(player.ident).Append(" tier ").Append(GetCurrentTierIndexForPlayer(player)).Append(" prestige ").Append(player.prestige).Append('\n');
		return text.ToString();
	}

	public override int GetGroupCount()
	{
		return allGroups.Count;
	}

	public override void GetGroupInfoText(int groupIdx, out string groupName, out string commandDesc, out string targetDesc, out string unitCounts, out string helpedGroupName)
	{
		GroupInfo group = allGroups[groupIdx];
		groupName = group.unitGroup.name;
		// Derived from current ownership, so this can differ from the command type last issued.
		commandDesc = group.targetCapturable == null ? "Idle" : (IsOwnedBy(group.targetCapturable, Team) ? "Defend" : "Capture");
		targetDesc = group.targetCapturable == null ? "-" : group.targetCapturable.unit.name;
		unitCounts = group.unitGroup.GetActiveUnitCount(true) + "/" + group.originalUnitCount;
		// Set to "-" for every group.
		helpedGroupName = "-";
	}
}
