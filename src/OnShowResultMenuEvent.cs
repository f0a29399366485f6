/// <summary>
/// Ends the game on the client. In a multiplayer game team names the side that lost, so each
/// client turns it into its own victory or defeat; a campaign victory is saved to the profile.
/// </summary>
internal class OnShowResultMenuEvent : ServerEvent
{
	private readonly MetaGame.GameState gameState;
	private readonly int star;
	private readonly TeamId team;
	private readonly bool isEasyMode;
	private readonly bool noWinner;

	internal OnShowResultMenuEvent(MetaGame.GameState gameState, int star, TeamId team, bool isEasyMode, bool noWinner)
	{
		this.gameState = gameState;
		this.star = star;
		this.team = team;
		this.isEasyMode = isEasyMode;
		this.noWinner = noWinner;
	}

	internal override void Dispatch()
	{
		MetaGame.GameState state = gameState;
		if (Multiplayer.instance.IsMultiplayerGame)
		{
			Player localPlayer = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
			state = (noWinner || localPlayer == null || localPlayer.team == team) ? MetaGame.GameState.Defeat : MetaGame.GameState.Victory;
			if (state == MetaGame.GameState.Victory)
				MetaGameSingleton<AchievementSystem>.instance.OnMultiplayerMissionCompleted();
		}
		else if (state == MetaGame.GameState.Victory)
		{
			MetaGameSingleton<PlayerProfile>.instance.SetProgress(star, MonoBehaviourSingleton<StatisticsSystem>.instance.GetTotalScore(), isEasyMode);
			MetaGameSingleton<AchievementSystem>.instance.OnCampaignMissionCompleted();
		}
		MonoBehaviourSingleton<ResultsMenuUI>.instance.Show(state, isEasyMode);
	}
}
