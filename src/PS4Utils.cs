using UnityEngine;

#if UNITY_PS4 && !UNITY_EDITOR
using Sony.PS4.Dialog;

using Sony.PS4.Core;
using Sony.PS4.Security;
#endif

public class PS4Utils : MonoBehaviour
{

}
