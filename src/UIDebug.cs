/*
 * An empty component that also runs in edit mode and holds no behaviour.
 */
using UnityEngine;

[ExecuteInEditMode]
public class UIDebug : MonoBehaviour
{
}
