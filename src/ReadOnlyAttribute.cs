/*
 * Unity property attribute with no fields or arguments, so it carries nothing beyond its presence.
 */
using UnityEngine;

public class ReadOnlyAttribute : PropertyAttribute
{
	public ReadOnlyAttribute() : base()
	{

	}
}
