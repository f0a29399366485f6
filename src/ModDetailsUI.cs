/*
 * Exposes five public GameObject fields for Unity to serialize, and has no behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

public class ModDetailsUI : MonoBehaviour
{
	public GameObject titleLabel;
	public GameObject descriptionLabel;
	public GameObject previewFrame;
	public GameObject startButton;
	public GameObject versionLabel;
}
