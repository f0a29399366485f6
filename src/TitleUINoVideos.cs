/*
 * Hides the cursor and additively loads the MetaGame scene, with no intro movies or profile
 * loading.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class TitleUINoVideos : MonoBehaviourSingleton<TitleUINoVideos>
{
    private void Start()
    {
        Cursor.visible = false;
        SceneManager.LoadSceneAsync("MetaGame", LoadSceneMode.Additive);
    }
}
