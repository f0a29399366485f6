/// <summary>
/// Something that holds an AudioSource lent by SoundPool. The pool calls RevokeSound when it takes
/// the source back for a more important sound.
/// </summary>
public interface PooledSoundOwner
{
	void RevokeSound();
}
