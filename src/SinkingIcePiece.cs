/*
 * Animates an ice piece after an impact. Init records the impact time and a target, and Update
 * moves the piece from its start toward the target over sinkTime while spinning it. A floating
 * piece drifts toward the impact point and drops 0.3. A sinking piece drops sinkDepth, tips about
 * a horizontal axis, and is destroyed once sinkTime has passed.
 */
using UnityEngine;

public class SinkingIcePiece : MonoBehaviour {
	float impactTime;
	float rotationSpeed;
	Vector3 rotationAxis;
	Vector3 initialPosition;
	Vector3 targetPosition;

	float sinkTime = 10;
	float sinkDepth = 3;

	internal bool staysAfloat = false;

	void OnEnable () {
		impactTime = 0;
		rotationSpeed = Random.Range(-10, 10f);
		rotationAxis = new Vector3(Random.Range(-0.2f, 0.2f), 1, Random.Range(-0.2f, 0.2f));

		initialPosition = transform.position;
		targetPosition = transform.position;

		staysAfloat = true;
		// Before Init runs, sinkTime 0 and staysAfloat true mean the piece only spins and is never
		// destroyed.
		sinkTime = 0;
	}

	internal void Init (Vector3 impactPosition, Material material, bool staysAfloat) {
		this.staysAfloat = staysAfloat;

		impactTime = Time.timeSinceLevelLoad;

		initialPosition = transform.position;
		if (staysAfloat) {
			var dist =  Random.Range(0.5f, 1.8f);
			targetPosition = transform.position + (impactPosition-transform.position).normalized*dist;
			targetPosition = new Vector3(targetPosition.x, targetPosition.y-0.3f, targetPosition.z);
			sinkTime = 3;
		} else {
			targetPosition = new Vector3(transform.position.x, transform.position.y-sinkDepth, transform.position.z);
			rotationSpeed = Random.Range(5, 15f);
			rotationAxis = Vector3.Cross(Vector3.up, impactPosition-transform.position);
			sinkTime = 10;
		}
	}

	void Update () {
		var t = Time.timeSinceLevelLoad;
		if (t >= impactTime) {
			if (t <= impactTime+sinkTime) {
				var s = t - impactTime;
				// Floating pieces follow the square root of r, so they start fast and ease in; at
				// r = 0.25 they have already covered half the distance.
				var r = sinkTime != 0 ? s/sinkTime : 0;
				if (staysAfloat) {
					transform.position = (targetPosition-initialPosition)*Mathf.Sqrt(r) + initialPosition;
				} else {
					transform.position = Vector3.Lerp(initialPosition, targetPosition, r);
				}
			}
			transform.localRotation = Quaternion.AngleAxis(rotationSpeed*(t-impactTime), rotationAxis);
		}
		// Floating pieces rest at their target and keep spinning.
		if (!staysAfloat && t > impactTime+sinkTime) {
			Destroy(gameObject);
		}
	}
}
