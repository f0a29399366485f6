/// <summary>
/// One frame's commands of one player as sent in a lockstep game: the first bufferLength bytes of
/// buffer are valid.
/// </summary>
internal class Packet
{
	internal byte[] buffer;
	internal int bufferLength;
}
