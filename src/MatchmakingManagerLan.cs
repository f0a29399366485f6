/*
 * Advertises and finds matches on the local network through Unity's low-level transport broadcast
 * discovery. CreateMatch opens a host that broadcasts the match name once a second.
 * StartSearchingForMatches opens a listening host on the same port with the same credentials.
 * Update must then be called regularly so PollNetwork can drain received broadcasts into a list
 * keyed by sender address. Entries that stop being refreshed expire, and the caller's delegate
 * fires only when the list changed; both host ids use -1 to mean closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public class MatchmakingManagerLan : IMatchmakingManager
{
	private class MatchLan : Match
	{
		public MatchmakingManagerLan matchmakingManagerLan;

		public override void Hide()
		{
			matchmakingManagerLan.StopBroadcast();
		}

		public override void Destroy()
		{
			matchmakingManagerLan.StopBroadcast();
		}

		public override void Leave()
		{
		}
	}

	private readonly ConnectionConfig connectionConfig;

	private readonly HostTopology hostTopology;

	private const int BroadcastPort = 47778;

	private const int BroadcastKey = 2222;

	private int broadcastVersion;

	private const int BroadcastSubVersion = 1;

	private const int BroadcastInterval = 1000;

	private const float MatchInfoExpiration = 2.5f;

	private const int BufferSize = 1500;

	private int broadcastHostId = -1;

	private int listenHostId = -1;

	private OnMatchListDelegate matchListDelegate;

	private readonly byte[] recBuffer = new byte[1500];

	private List<MatchInfo> matchInfos = new List<MatchInfo>();

	public MatchmakingManagerLan(int broadcastVersion)
	{
		connectionConfig = new ConnectionConfig();
		connectionConfig.SendDelay = 0u;
		connectionConfig.AddChannel(QosType.Unreliable);
		// Both hosts built from this topology allow one connection over one unreliable channel,
		// with no send delay.
		hostTopology = new HostTopology(connectionConfig, 1);
		this.broadcastVersion = broadcastVersion;
	}

	public void CreateMatch(string matchName, int maxPlayers, string matchPassword, OnCreateMatchDelegate onCreateMatch)
	{
		broadcastHostId = NetworkTransport.AddHost(hostTopology);
		Debug.Log("CreateMatch, hostId: " + broadcastHostId);
		using MemoryStream memoryStream = new MemoryStream();
		using BinaryWriter binaryWriter = new BinaryWriter(memoryStream, Encoding.UTF8);
		// The name is written length-prefixed in UTF-8, the same form PollNetwork reads back with
		// BinaryReader.ReadString.
		binaryWriter.Write(matchName);
		byte err;
		// GetBuffer can return more bytes than were written, so the stream length is passed
		// separately. The key, version and subversion here match the ones StartSearchingForMatches
		// sets on the listener, and 1000 is the broadcast interval in milliseconds.
		CommunicationResult communicationResult = ((!NetworkTransport.StartBroadcastDiscovery(broadcastHostId, 47778, 2222, broadcastVersion, 1, memoryStream.GetBuffer(), (int)memoryStream.Length, 1000, out err)) ? CommunicationResult.ResourceError : CommunicationResult.Success);
		// The server and the match are created whatever the broadcast result; only the reported
		// result differs.
		ConnectionManagerLan connectionManagerLan = new ConnectionManagerLan();
		connectionManagerLan.StartServer();
		MatchLan match = new MatchLan
		{
			matchmakingManagerLan = this,
			connectionManager = connectionManagerLan
		};
		onCreateMatch(communicationResult, match);
	}

	private void StopBroadcast()
	{
		// The -1 guard makes repeated calls do nothing, so Hide followed by Destroy stops the
		// broadcast only once.
		if (broadcastHostId != -1)
		{
			NetworkTransport.StopBroadcastDiscovery();
			NetworkTransport.RemoveHost(broadcastHostId);
			broadcastHostId = -1;
		}
	}

	public void JoinMatch(MatchInfo match, string matchPassword, OnJoinMatchDelegate onJoinMatchDelegate)
	{
		ConnectionManagerLan connectionManagerLan = new ConnectionManagerLan();
		connectionManagerLan.StartClient(match.address);
		MatchLan match2 = new MatchLan
		{
			matchmakingManagerLan = this,
			connectionManager = connectionManagerLan
		};
		// Success is reported at once and unconditionally; nothing here waits for the host to
		// answer.
		onJoinMatchDelegate(CommunicationResult.Success, match2);
	}

	public void StartSearchingForMatches(OnMatchListDelegate onMatchListDelegate)
	{
		matchInfos.Clear();
		matchListDelegate = onMatchListDelegate;
		// The listening host is bound to the broadcast port so it receives the packets CreateMatch
		// sends.
		listenHostId = NetworkTransport.AddHost(hostTopology, 47778);
		Debug.Log("StartSearchingForMatches, hostId: " + listenHostId);
		NetworkTransport.SetBroadcastCredentials(listenHostId, 2222, broadcastVersion, 1, out var _);
	}

	public void StopSearchingForMatches()
	{
		if (listenHostId != -1)
		{
			NetworkTransport.RemoveHost(listenHostId);
			listenHostId = -1;
		}
	}

	public void Update()
	{
		PollNetwork();
	}

	private void PollNetwork()
	{
		bool flag = false;
		float realtimeSinceStartup = Time.realtimeSinceStartup;
		while (true)
		{
			// This is checked on every pass, and it returns before the expiry sweep and the
			// delegate, so Update before StartSearchingForMatches reports nothing.
			if (listenHostId == -1)
			{
				return;
			}
			NetworkEventType networkEventType = NetworkTransport.ReceiveFromHost(listenHostId, out var _, out var _, recBuffer, 1500, out var receivedSize, out var err);
			if (networkEventType == NetworkEventType.Nothing)
			{
				break;
			}
			if (networkEventType != NetworkEventType.BroadcastEvent)
			{
				continue;
			}
			NetworkTransport.GetBroadcastConnectionMessage(listenHostId, recBuffer, 1500, out receivedSize, out err);
			NetworkTransport.GetBroadcastConnectionInfo(listenHostId, out var address, out var _, out err);
			string text;
			try
			{
				using MemoryStream input = new MemoryStream(recBuffer, 0, receivedSize);
				using BinaryReader binaryReader = new BinaryReader(input, Encoding.UTF8);
				text = binaryReader.ReadString();
			}
			catch (Exception)
			{
				// A payload that does not hold a readable string is skipped.
				continue;
			}
			// Matches are identified by sender address. A repeat broadcast from a known address
			// refreshes its expiry and counts as a change only if the name differs.
			MatchInfo matchInfo = matchInfos.Find((MatchInfo info) => info.address == address);
			if (matchInfo != null)
			{
				// A broadcast received at t = 10.0 keeps the entry until 12.5, so with one
				// broadcast a second about two can be missed before it is dropped.
				matchInfo.expirationTime = realtimeSinceStartup + 2.5f;
				if (matchInfo.name == text)
				{
					continue;
				}
				matchInfo.name = text;
			}
			else
			{
				matchInfos.Add(new MatchInfo
				{
					name = text,
					address = address,
					expirationTime = realtimeSinceStartup + 2.5f
				});
			}
			flag = true;
		}
		// Removing expired entries also counts as a change, so a host that went away is reported
		// even when no packet arrived during this poll.
		if (matchInfos.RemoveAll((MatchInfo matchInfo) => matchInfo.expirationTime < Time.realtimeSinceStartup) > 0)
		{
			flag = true;
		}
		if (flag)
		{
			// The delegate receives the manager's own list object, which later polls keep
			// changing.
			matchListDelegate(CommunicationResult.Success, matchInfos);
		}
	}
}
