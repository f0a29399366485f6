/// <summary>
/// Players are numbered from 0 (Player1, the local or host player; also named One, Player0 and
/// Server); casting to int indexes the per-player lists. Neutral (also None) follows the eight
/// players, and Invalid stands for no player.
/// </summary>
public enum PlayerId
{
	Invalid = -1,
	Player1,
	One = Player1,
	Player0 = Player1,
	Server = Player1,
	Player2,
	Player3,
	Player4,
	Player5,
	Player6,
	Player7,
	Player8,
	Neutral,
	None = Neutral,
}
