using UnityEngine;

internal class AnimPartState
{
	private UnitPrototype.AnimPart descriptor;

	private Transform partTransform;

	private Quaternion baseLocalRotation;

	private bool forward;

	private float forwardTime;

	internal AnimPartState(UnitPrototype.AnimPart descriptor, Transform partTransform)
	{
		this.descriptor = descriptor;
		this.partTransform = partTransform;
		// Captured once here; each Update rebuilds the rotation from this base, so angles are
		// absolute rather than accumulated frame to frame.
		baseLocalRotation = partTransform.localRotation;
	}

	internal void Update(float deltaT)
	{
		// forwardTime rises while forward and falls while reversing, always kept within
		// 0..animDuration, so a mid-animation switch resumes from the current point.
		if (forward)
		{
			forwardTime = Mathf.Clamp(forwardTime + deltaT, 0f, descriptor.animDuration);
		}
		else
		{
			forwardTime = Mathf.Clamp(forwardTime - deltaT, 0f, descriptor.animDuration);
		}
		// Example: duration 2, both delays 0.5, span 1; reversing from forwardTime 2, elapsed
		// stays 0 until forwardTime drops below 1.5, giving progress 1 (end angle) during the
		// reverse delay.
		float elapsed = Mathf.Clamp(forward ? (forwardTime - descriptor.forwardDelay) : (descriptor.animDuration - forwardTime - descriptor.reverseDelay), 0f, descriptor.animDuration);
		float span = descriptor.animDuration - descriptor.forwardDelay - descriptor.reverseDelay;
		float progress = Mathf.Clamp(elapsed / span, 0f, 1f);
		if (!forward)
		{
			progress = 1f - progress;
		}
		float angle = Mathf.Lerp(descriptor.startAngle, descriptor.endAngle, progress);
		partTransform.localRotation = baseLocalRotation * Quaternion.AngleAxis(angle, descriptor.animPivot);
		// A zero second pivot disables the second rotation; otherwise it is applied after the
		// first, about the already rotated axes.
		if (descriptor.animPivot2 != Vector3.zero)
		{
			elapsed = Mathf.Clamp(forward ? (forwardTime - descriptor.forwardDelay2) : (descriptor.animDuration - forwardTime - descriptor.reverseDelay2), 0f, descriptor.animDuration);
			span = descriptor.animDuration - descriptor.forwardDelay2 - descriptor.reverseDelay2;
			progress = Mathf.Clamp(elapsed / span, 0f, 1f);
			if (!forward)
			{
				progress = 1f - progress;
			}
			angle = Mathf.Lerp(descriptor.startAngle2, descriptor.endAngle2, progress);
			partTransform.localRotation *= Quaternion.AngleAxis(angle, descriptor.animPivot2);
		}
	}

	/// <summary>
	/// Only the direction changes; forwardTime is kept, so motion continues from where it is.
	/// </summary>
	internal void Switch(bool forward)
	{
		if (this.forward != forward)
		{
			this.forward = forward;
		}
	}
}
