/*
 * Stores flag prefabs assigned in the inspector: a neutral flag, green and red flags, and ten
 * nation flags, with no logic of its own.
 */
using UnityEngine;

public class FlagSystemPrototype : ScriptableObject {

	public GameObject neutralFlag;
	public GameObject greenFlag;
	public GameObject redFlag;


	public GameObject germanFlag;
	public GameObject usFlag;
	public GameObject britishFlag;
	public GameObject frenchFlag;
	public GameObject sovietFlag;
	public GameObject polishFlag;
	public GameObject hungarianFlag;
	public GameObject japanFlag;
	public GameObject finnishFlag;
	public GameObject italianFlag;




}
