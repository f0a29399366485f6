// A mission scene's test script: the MissionTest made for the mission (named after it: "AL01Test",
// "Addon2_JP01_Wake_MissionTest", …, or the one the mission's class names), on its own object, as the scene holds it.
// GameLogic runs it only in a MissionTest run of the auto test.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

static class MissionTestScene
{
	static readonly string[] suffixes = { "Test", "_MissionTest", "TEST", "_AutoTest" };
	const BindingFlags members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

	public static Type Of(string mission)
	{
		var tests = typeof(MissionTest).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(MissionTest))).ToArray();
		var named = tests.FirstOrDefault(t => suffixes.Any(s => t.Name == mission + s));
		if (named != null) return named;
		var design = typeof(Mission).Assembly.GetType(mission);
		return design?.GetFields(members).Select(f => f.FieldType).Concat(design.GetProperties(members).Select(p => p.PropertyType)).FirstOrDefault(tests.Contains);
	}

	public static void Add(string mission)
	{
		var type = Of(mission);
		if (type == null) return;
		Kit.Fill(Kit.Obj("MissionTest").AddComponent(type));
	}
}
