/*
 * Puts several matchmaking back ends behind one interface. StartSearchingForMatches starts every
 * back end added with Add and stamps each reported match with that back end as its origin, so that
 * JoinMatch can hand the chosen match back to it. Each entry keeps its back end's latest
 * successful list, and the caller always gets all of those lists joined together. Update and
 * StopSearchingForMatches pass through to every back end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class MatchmakingManagerComposite : IMatchmakingManager
{
	private class SubManager
	{
		public IMatchmakingManager manager;
		public List<MatchInfo> matchList = new List<MatchInfo>();
	}

	private readonly List<SubManager> subManagers = new List<SubManager>();

	public MatchmakingManagerComposite()
	{
	}

	public void Add(IMatchmakingManager subManager)
	{
		SubManager item = new SubManager
		{
			manager = subManager
		};
		subManagers.Add(item);
	}

	/// <summary>
	/// Creating a match needs one specific back end, so the composite refuses it.
	/// </summary>
	public void CreateMatch(string matchName, int maxPlayers, string matchPassword, OnCreateMatchDelegate onCreateMatch)
	{
		throw new NotSupportedException();
	}

	public void JoinMatch(MatchInfo match, string matchPassword, OnJoinMatchDelegate onJoinMatchDelegate)
	{
		match.origin.JoinMatch(match, matchPassword, onJoinMatchDelegate);
	}

	public void StartSearchingForMatches(OnMatchListDelegate onMatchListDelegate)
	{
		foreach (SubManager subManager in subManagers)
		{
			SubManager manager = subManager;
			subManager.manager.StartSearchingForMatches(delegate(CommunicationResult result, List<MatchInfo> matchList)
			{
				// A failed search from one back end is ignored, and that entry keeps its previous
				// list in the combined result.
				if (result != CommunicationResult.Success)
				{
					return;
				}
				foreach (MatchInfo match in matchList)
				{
					match.origin = manager.manager;
				}
				manager.matchList = matchList;
				onMatchListDelegate(CommunicationResult.Success, subManagers.SelectMany((SubManager m) => m.matchList).ToList());
			});
		}
	}

	public void StopSearchingForMatches()
	{
		foreach (SubManager subManager in subManagers)
		{
			subManager.manager.StopSearchingForMatches();
		}
	}

	public void Update()
	{
		foreach (SubManager subManager in subManagers)
		{
			subManager.manager.Update();
		}
	}
}
