using System.Xml.Serialization;
using UnityEngine;

#if UNITY_PS4 && !UNITY_EDITOR

using Sony.PS4.Commerce;
using Sony.PS4.Dialog;
using Sony.PS4.IO;
#endif

public class PS4Commerce : MonoBehaviour
{
}
