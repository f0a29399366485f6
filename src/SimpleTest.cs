/*
 * Declares a MissionTest subclass with no members, so it has only inherited behaviour.
 */
using UnityEngine;
using Kite;

public class SimpleTest : MissionTest
 {
 }
