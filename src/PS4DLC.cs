using System.Linq.Expressions;


#if UNITY_PS4 && !UNITY_EDITOR

using Sony.PS4;
using Sony.PS4.Commerce;
using Sony.PS4.Dialog;
using Sony.PS4.IO;

#endif


using System.Xml.Serialization;


public class PS4DLC : MetaGameSingleton<PS4DLC>
{
}
