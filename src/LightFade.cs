using UnityEngine;

public class LightFade : MonoBehaviour {
	Light currentLight;
	float startTime = 0;
	public float delay;
	public AnimationCurve intensity;


	// Use this for initialization
	void Start () {
		currentLight = GetComponent<Light>();
	}
	
	// Update is called once per frame
	void Update () {
		if(startTime < delay) {
			startTime += Time.deltaTime;
		} else {
			// After the delay, range shrinks by the fraction deltaTime each frame and approaches
			// zero.
			currentLight.range=Mathf.Lerp(currentLight.range,0,Time.deltaTime);
		}
	}
}
