using UnityEngine;
using Sony.PS4.NP;
using Sony.PS4;
using Sony.NP;
using Sony.NP.NpUtils;


#if UNITY_PS4 && !UNITY_EDITOR
using Sony.PS4.SavedGame;
using Sony.PS4.Core;
#endif

using EntitlementType = Sony.NP.Entitlements.EntitlementType;
using System.Xml.Serialization;


public class PS4NpMain : MetaGameSingleton<PS4NpMain>
{
}
