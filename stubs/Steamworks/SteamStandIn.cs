// Stand-in for Steamworks: the state behind the stand-in (who is signed in, the in-memory
// leaderboards of this run, calls waiting for SteamAPI.RunCallbacks). Nobody is signed in
// unless a test calls SignIn; signed out, every call completes as an I/O failure.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
	public static class SteamStandIn
	{
		class Board
		{
			public string name;
			public readonly Dictionary<ulong, (int score, long seq)> entries = new Dictionary<ulong, (int score, long seq)>();
		}

		static readonly List<Board> boards = new List<Board>();
		static readonly Dictionary<ulong, (object result, bool ioFailure)> completed = new Dictionary<ulong, (object result, bool ioFailure)>();
		static readonly Dictionary<object, (ulong call, Action<object, bool> deliver)> listeners = new Dictionary<object, (ulong call, Action<object, bool> deliver)>();
		static ulong lastCall;
		static long lastSeq;

		public static bool SignedIn { get; private set; }
		public static ulong SteamId { get; private set; }

		public static void SignIn(ulong steamId) { SignedIn = true; SteamId = steamId; }

		public static void SignOut() { SignedIn = false; SteamId = 0; }

		/// <summary>Signs out and forgets all boards and pending calls.</summary>
		public static void Reset()
		{
			SignOut();
			boards.Clear();
			completed.Clear();
			listeners.Clear();
		}

		internal static SteamAPICall_t Complete(object result, bool ioFailure)
		{
			completed[++lastCall] = (result, ioFailure);
			return new SteamAPICall_t(lastCall);
		}

		internal static void Listen(object owner, SteamAPICall_t call, Action<object, bool> deliver)
		{
			listeners[owner] = (call.m_SteamAPICall, deliver);
		}

		/// <summary>Hands each completed call to the CallResult set for it; results nobody waits for are dropped.</summary>
		internal static void RunCallbacks()
		{
			var done = new Dictionary<ulong, (object result, bool ioFailure)>(completed);
			completed.Clear();
			foreach (var listener in listeners.ToList())
			{
				if (done.TryGetValue(listener.Value.call, out var r) && listeners.TryGetValue(listener.Key, out var cur) && cur.call == listener.Value.call)
				{
					listeners.Remove(listener.Key);
					listener.Value.deliver(r.result, r.ioFailure);
				}
			}
		}

		internal static LeaderboardFindResult_t Find(string name, bool create)
		{
			int index = boards.FindIndex(b => b.name == name);
			if (index < 0 && create)
			{
				boards.Add(new Board { name = name });
				index = boards.Count - 1;
			}
			return new LeaderboardFindResult_t
			{
				m_hSteamLeaderboard = new SteamLeaderboard_t(index < 0 ? 0UL : (ulong)index + 1),
				m_bLeaderboardFound = (byte)(index < 0 ? 0 : 1)
			};
		}

		internal static LeaderboardScoreUploaded_t Upload(SteamLeaderboard_t handle, ELeaderboardUploadScoreMethod method, int score)
		{
			var result = new LeaderboardScoreUploaded_t { m_nScore = score };
			ulong index = handle.m_SteamLeaderboard;
			if (index == 0 || index > (ulong)boards.Count)
				return result;
			Board board = boards[(int)index - 1];
			bool had = board.entries.TryGetValue(SteamId, out var old);
			bool changed = !had || (method == ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest ? score > old.score : score != old.score);
			if (changed)
				board.entries[SteamId] = (score, ++lastSeq);
			result.m_bSuccess = 1;
			result.m_bScoreChanged = (byte)(changed ? 1 : 0);
			result.m_nGlobalRankNew = Rank(board, SteamId);
			return result;
		}

		static int Rank(Board board, ulong user)
		{
			var mine = board.entries[user];
			// Descending, the only sort the game asks for; equal scores rank by who reached them first.
			return 1 + board.entries.Values.Count(e => e.score > mine.score || (e.score == mine.score && e.seq < mine.seq));
		}
	}
}
