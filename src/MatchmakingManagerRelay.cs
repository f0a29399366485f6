/*
 * Does matchmaking through Unity's NetworkMatch relay service. Creating and joining call the
 * service asynchronously. On success they start a ConnectionManagerRelay as server or client and
 * return a MatchRelay that can later unlist or destroy the match. On failure the callback gets
 * ServiceError and a null match. Searching only sets a flag, which Update turns into a ListMatches
 * request at most every two seconds, each reply going to the stored delegate.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.Match;
using UnityEngine.Networking.Types;

public class MatchmakingManagerRelay : IMatchmakingManager
{
	private class MatchRelay : Match
	{
		public NetworkMatch matchMaker;

		public NetworkID networkId;

		public int multiplayerVersion;

		public override void Hide()
		{
			// The match stays alive on the service but drops out of listings; the reply is
			// ignored.
			matchMaker.SetMatchAttributes(networkId, isListed: false, multiplayerVersion, delegate
			{
			});
		}

		public override void Destroy()
		{
			matchMaker.DestroyMatch(networkId, multiplayerVersion, delegate
			{
			});
		}

		public override void Leave()
		{
		}
	}

	private bool isSearchingForMatches;

	private const float SearchForMatchesInterval = 2f;

	private float nextMatchSearchTime;

	private OnMatchListDelegate matchListDelegate;

	private readonly NetworkMatch matchMaker;

	private int multiplayerVersion;

	public MatchmakingManagerRelay(NetworkMatch matchMaker, int multiplayerVersion)
	{
		this.matchMaker = matchMaker;
		this.multiplayerVersion = multiplayerVersion;
	}

	public void CreateMatch(string matchName, int maxPlayers, string matchPassword, OnCreateMatchDelegate onCreateMatch)
	{
		// The match is advertised so ListMatches can find it, with both client address arguments
		// empty and an Elo score of 0. multiplayerVersion is passed as the request domain, the
		// same value Update lists with.
		matchMaker.CreateMatch(matchName, (uint)maxPlayers, advertise: true, matchPassword, string.Empty, string.Empty, 0, multiplayerVersion, delegate(bool success, string extendedInfo, UnityEngine.Networking.Match.MatchInfo matchInfo)
		{
			if (success)
			{
				ConnectionManagerRelay connectionManagerRelay = new ConnectionManagerRelay();
				connectionManagerRelay.StartServer((MatchInfo)matchInfo);
				MatchRelay match = new MatchRelay
				{
					matchMaker = matchMaker,
					networkId = matchInfo.networkId,
					connectionManager = connectionManagerRelay,
					multiplayerVersion = multiplayerVersion
				};
				onCreateMatch(CommunicationResult.Success, match);
			}
			else
			{
				onCreateMatch(CommunicationResult.ServiceError, null);
			}
		});
	}

	public void JoinMatch(MatchInfo match, string matchPassword, OnJoinMatchDelegate onJoinMatchDelegate)
	{
		matchMaker.JoinMatch(match.networkId, matchPassword, match.publicClientAddress, match.privateClientAddress, 0, 0, delegate(bool success, string extendedInfo, UnityEngine.Networking.Match.MatchInfo matchInfo)
		{
			if (success)
			{
				ConnectionManagerRelay connectionManagerRelay = new ConnectionManagerRelay();
				connectionManagerRelay.StartClient((MatchInfo)matchInfo);
				MatchRelay match2 = new MatchRelay
				{
					matchMaker = matchMaker,
					networkId = matchInfo.networkId,
					connectionManager = connectionManagerRelay,
					multiplayerVersion = multiplayerVersion
				};
				onJoinMatchDelegate(CommunicationResult.Success, match2);
			}
			else
			{
				onJoinMatchDelegate(CommunicationResult.ServiceError, null);
			}
		});
	}

	public void StartSearchingForMatches(OnMatchListDelegate onMatchListDelegate)
	{
		matchListDelegate = onMatchListDelegate;
		// No request is sent here. The first goes out on the next Update once the clock reaches
		// nextMatchSearchTime, which starts at 0.
		isSearchingForMatches = true;
	}

	public void StopSearchingForMatches()
	{
		isSearchingForMatches = false;
	}

	public void Update()
	{
		if (isSearchingForMatches && Time.realtimeSinceStartup >= nextMatchSearchTime)
		{
			// Asks for page 0 with up to 20 matches and no name filter.
			matchMaker.ListMatches(0, 20, string.Empty, useStrictEloMatching: false, 0, multiplayerVersion, delegate(bool success, string extendedInfo, List<MatchInfoSnapshot> matchList)
			{
				// Replies that arrive after StopSearchingForMatches are dropped.
				if (isSearchingForMatches)
				{
					if (success && matchList != null)
					{
						matchListDelegate(CommunicationResult.Success, matchList.ConvertAll((MatchInfoSnapshot input) => (MatchInfo)input));
					}
					else
					{
						// A failed reply or a null list is reported as ServiceError with an empty
						// list.
						matchListDelegate(CommunicationResult.ServiceError, new List<MatchInfo>());
					}
				}
			});
			// The timer restarts when the request is sent, not when it is answered. For example, a
			// request at t = 5.0 allows the next at 7.0 even if the first has not replied.
			nextMatchSearchTime = Time.realtimeSinceStartup + 2f;
		}
	}
}
