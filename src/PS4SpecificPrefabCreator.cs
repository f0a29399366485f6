using UnityEngine;

#if UNITY_PS4 && !UNITY_EDITOR
using Sony.PS4.NP;
#endif
public class PS4SpecificPrefabCreator : MonoBehaviour
{
    public GameObject PS4SpecificPrefab;
	// Use this for initialization
	void Start ()
    {
    }
}
