/*
 * Portal data: names, movement restriction flags and a source object marked Transient.
 */
using KiteSerializer;
using UnityEngine;

internal class ServerPortal
{
    internal BlockMap.EBlockFlag movementRestriction;
    internal string name;
    internal string parentName;
    [Transient]
    internal GameObject source;
}
