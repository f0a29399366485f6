/*
 * Keeps the chat lines in a list stamped with Time.time and rebuilds chatText from the whole list
 * after each change. AddChatText filters and names a player message and AddSystemText colours a
 * line; both go through AddLine, which drops the oldest lines. ClientUpdate has to run every
 * frame, since it drains the shared buffer, catches Return with GetKeyDown and expires old lines.
 * DisableChat turns chat off for good, as nothing here sets enabledChat back.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The chat of a multiplayer game. Messages waiting in Multiplayer.chatBuffer are shown each
/// ClientUpdate; team messages only to the sender's team. SetChatMode opens the input for
/// everyone or the team, Return sends the typed text to every player and Escape closes it. Lines
/// fade out after lineLifetime seconds and at most maxLines are kept.
/// </summary>
public class InGameChatUI : MonoBehaviourChatUISingleton<InGameChatUI>
{
	public GameObject panel;
	public Text chatText;
	public InputField inputField;
	public Text modeText;
	public int maxLines = 8;
	public float lineLifetime = 10f;

	/// <summary>
	/// True from SetChatMode until DeactivateinputField; only while it is true does Return send.
	/// </summary>
	internal bool isChatActive;

	struct Line
	{
		internal string text;
		internal float time;
	}

	readonly List<Line> lines = new List<Line>();
	ChatType chatMode = ChatType.All;
	/// <summary>
	/// Cleared by DisableChat; while false, SetChatMode does nothing.
	/// </summary>
	bool enabledChat = true;

	internal void SetChatMode(ChatType type)
	{
		if (!enabledChat)
			return;
		chatMode = type;
		isChatActive = true;
		if (panel)
			panel.SetActive(true);
		if (modeText)
			modeText.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(type == ChatType.Team ? "ChatTeam" : "ChatAll");
		if (inputField)
		{
			inputField.gameObject.SetActive(true);
			inputField.text = string.Empty;
			// ActivateInputField gives the field focus so typing starts at once.
			inputField.ActivateInputField();
		}
	}

	internal void DeactivateinputField()
	{
		isChatActive = false;
		if (inputField)
		{
			inputField.DeactivateInputField();
			inputField.gameObject.SetActive(false);
		}
	}

	internal void AddChatText(PlayerId sender, string text, ChatType type, TeamId team, PlayerId target)
	{
		GameLogic gameLogic = MonoBehaviourSingleton<GameLogic>.instance;
		// A team message is dropped unless the local player's team matches; with no GameLogic
		// instance it is shown.
		if (type == ChatType.Team && gameLogic && gameLogic.GetPlayerTeam(gameLogic.localPlayer) != team)
			return;
		// A targeted message shows only for that player; PlayerId.Invalid means everyone.
		if (target != PlayerId.Invalid && gameLogic && target != gameLogic.localPlayer)
			return;
		string name = sender.ToString();
		MultiplayerLobby lobby = Multiplayer.instance.lobbySettings;
		// The sender id indexes the lobby slots; out of range or with an empty name, the id's
		// ToString stays as the name.
		if (lobby.slots != null && (int)sender >= 0 && (int)sender < lobby.slots.Length && !string.IsNullOrEmpty(lobby.slots[(int)sender].playerName))
			name = lobby.slots[(int)sender].playerName;
		string prefix = type == ChatType.Team ? "[" + MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("ChatTeam") + "] " : string.Empty;
		AddLine(prefix + name + ": " + text);
	}

	internal void AddSystemText(string text, Color color)
	{
		// Opaque red gives FF0000FF, so the line reads <color=#FF0000FF>text</color>, a rich-text
		// tag.
		AddLine("<color=#" + ColorToHex(color) + ">" + text + "</color>");
	}

	internal void ResetChat()
	{
		lines.Clear();
		Multiplayer.instance.chatBuffer.Clear();
		if (inputField)
			inputField.text = string.Empty;
		Refresh();
	}

	internal void DisableChat()
	{
		DeactivateinputField();
		enabledChat = false;
		if (panel)
			panel.SetActive(false);
	}

	internal void ClientUpdate()
	{
		List<Multiplayer.ChatMsgData> buffer = Multiplayer.instance.chatBuffer;
		foreach (Multiplayer.ChatMsgData message in buffer)
			AddChatText(message.sender, message.text, message.type, message.team, message.target);
		// Cleared after the loop, so each buffered message is shown only once.
		buffer.Clear();

		if (isChatActive && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
		{
			// Trimmed, so whitespace-only input sends nothing but still closes the input.
			string text = inputField ? inputField.text.Trim() : string.Empty;
			if (text.Length > 0)
			{
				GameLogic gameLogic = MonoBehaviourSingleton<GameLogic>.instance;
				PlayerId local = gameLogic ? gameLogic.localPlayer : PlayerId.Player1;
				Multiplayer.instance.SendChatMessage(new Multiplayer.ChatMsgData
				{
					sender = local,
					text = text,
					type = chatMode,
					team = gameLogic ? gameLogic.GetPlayerTeam(local) : TeamId.Team1,
					target = PlayerId.Invalid,
				});
			}
			DeactivateinputField();
			// The game's input drops this frame, so the same Return does not open the chat again.
			if (MonoBehaviourSingleton<GameInput>.instance)
				MonoBehaviourSingleton<GameInput>.instance.skipNextUpdateBecauseOfUIEvent = true;
		}

		int count = lines.Count;
		// Lines older than lineLifetime go; Refresh runs only when some were removed.
		lines.RemoveAll(l => Time.time - l.time > lineLifetime);
		if (lines.Count != count)
			Refresh();
	}

	void AddLine(string text)
	{
		lines.Add(new Line { text = text, time = Time.time });
		// With maxLines 8, a ninth line removes the first.
		if (lines.Count > maxLines)
			lines.RemoveRange(0, lines.Count - maxLines);
		Refresh();
	}

	void Refresh()
	{
		if (!chatText)
			return;
		StringBuilder sb = new StringBuilder();
		foreach (Line line in lines)
		{
			// The break goes before every line but the first, so there is no trailing newline.
			if (sb.Length > 0)
				sb.Append('\n');
			sb.Append(line.text);
		}
		chatText.text = sb.ToString();
	}

	static string ColorToHex(Color color)
	{
		// The Color32 conversion scales each channel to 0–255, so 1 becomes FF and 0 becomes 00.
		Color32 c = color;
		return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
	}
}
