/*
 * Holds state for a debug or cheat menu on the main menu: GUI styles, the highlighted line and the
 * replay files.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.IO;

public class MainMenuDebugUI : MonoBehaviourSingleton<MainMenuDebugUI>
{
    GUIStyle style;
    GUIStyle buttonStyle;

    bool isCheatMenuOpened;
    int selectedLine;
    int maxOptions;

    int lastKeyUp = -1;
    FileInfo[] info;
    internal bool showReplays;
}
