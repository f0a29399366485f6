/*
 * Camera component, also run in the editor, that holds the settings and output location for
 * minimap snapshot images. The output folder under Application.dataPath is chosen from the active
 * scene's name prefix. The file name is the scene name plus an optional "_briefing" suffix.
 * isTakingSnapshot is a static flag shared by all instances.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using CursorLockMode = UnityEngine.CursorLockMode;

[RequireComponent(typeof(Camera))]
[ExecuteInEditMode]
public class Snapshot : MonoBehaviour
{
    private const string baseFolderPath = "/Resources/UI/Minimaps/";
    private const string addon1FolderPath = "/Addon1/Resources/UI/Minimaps/";
    private const string addon2FolderPath = "/Addon2/Resources/UI/Minimaps/";
    private const string addon3FolderPath = "/Addon3/Resources/UI/Minimaps/";
    private const string addon4FolderPath = "/Addon4/Resources/UI/Minimaps/";
    private const string bonusFolderPath = "/Addon2/Resources/UI/Minimaps/";

    /// <summary>
    /// Static, so all instances and other classes read the same value.
    /// </summary>
    public static bool isTakingSnapshot = false;

    /// <summary>
    /// Range only limits the inspector slider to 1 to 4096; code can still assign any int.
    /// </summary>
    [Range(1f, 4096f)]
    public int resWidth = 2048;
    [Range(1f, 4096f)]
    public int resHeight = 2048;
    [Tooltip("The applied MSAA, possible values are 1,2,4 and 8")]
    public int msaa = 1;

    public static string FolderPath
    {
        get
        {
            string sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            // Prefixes are tested in order and the test is case-sensitive. "Addon1_Map" resolves
            // to the Addon1 folder. A scene such as "Bridge" matches "B" and gets bonusFolderPath,
            // which points to the same folder as Addon2. Any other name falls back to the base
            // folder.
            if (sceneName.StartsWith("Addon1_"))
            {
                return addon1FolderPath;
            }
            else
            if( sceneName.StartsWith("Addon2_"))
            {
                return addon2FolderPath;
            }
            else
            if (sceneName.StartsWith("Addon3_"))
            {
                return addon3FolderPath;
            }
            else
            if (sceneName.StartsWith("Addon4_"))
            {
                return addon4FolderPath;
            }
            else if (sceneName.StartsWith("B"))
            {
                return bonusFolderPath;
            }

            return baseFolderPath;
        }
    }

    private string GetSnapshotName(int width, int height, bool briefing)
    {
        string name = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        // For scene "Addon3_Coast" with briefing true this gives Application.dataPath +
        // "/Addon3/Resources/UI/Minimaps/Addon3_Coast_briefing.png". width and height do not
        // affect the name.
        return string.Format(GetFullFolderPath() + name + (briefing ? "_briefing" : string.Empty) + ".png");
    }

    private string GetFullFolderPath()
    {
        return Application.dataPath + FolderPath;
    }

    public void TakeSnapshot(bool centerToLevelLimits)
    {
	}
}
