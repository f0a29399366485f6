/*
 * Round-trips a GameState through SaveGameSerializer.Save and LoadParamFilename.Load using a file
 * in the working directory, then logs the loaded values so they can be compared with what was set.
 * The graph mixes ints, a byte behind a property, structs, shared and separate class instances, an
 * sbyte array, a 3×2 struct array and a class array.
 */
using Kite;
using System.Linq;
using UnityEngine;

public class SerializationTests
{
	public class GameStateTestClass
	{
		public ushort testValue;
	}

	public class GameState
	{
		public int someVariable;

		/// <summary>
		/// Set only through someProperty; the test writes 88 through it and logs it back.
		/// </summary>
		private byte somePrivateVariable;

		public SerializationTests.GameStateTestStruct a;

		public SerializationTests.GameStateTestStruct b;

		public SerializationTests.GameStateTestClass c;

		public SerializationTests.GameStateTestClass d;

		public SerializationTests.GameStateTestClass e;

		public sbyte[] someArray;

		public SerializationTests.GameStateTestStruct[,] someStructArray;

		public SerializationTests.GameStateTestClass[] someClassArray;

		public string SomeString
		{
			get;
			set;
		}

		public byte someProperty
		{
			get
			{
				return this.somePrivateVariable;
			}
			set
			{
				this.somePrivateVariable = value;
			}
		}
	}

	public struct GameStateTestStruct
	{
		public int testValue;
	}

	public static void TestSerialization()
	{
		string text = "SerializationTest.bin";
		SerializationTests.GameState gameState = new SerializationTests.GameState();
		gameState.someVariable = 42;
		gameState.someProperty = 88;
		gameState.a.testValue = 10;
		gameState.b.testValue = 20;
		gameState.SomeString = "Hello world";
		SerializationTests.GameStateTestClass gameStateTestClass = new SerializationTests.GameStateTestClass();
		gameStateTestClass.testValue = 30;
		gameState.c = gameStateTestClass;
		// c and d are the same instance. After loading, c gains 1 and d gains 2, so the log reads
		// 33 33 44 if the sharing survived, and 31 32 44 if two copies came back.
		gameState.d = gameStateTestClass;
		SerializationTests.GameStateTestClass gameStateTestClass2 = new SerializationTests.GameStateTestClass();
		gameStateTestClass2.testValue = 40;
		gameState.e = gameStateTestClass2;
		gameState.someArray = new sbyte[]
		{
			1,
			2,
			-3
		};
		// Six elements, all zero except [2,0] = -1 and [0,1] = 1, so in its print order the struct
		// log should read 6 0 1 0 0 -1 0.
		gameState.someStructArray = new SerializationTests.GameStateTestStruct[3, 2];
		gameState.someStructArray[2, 0].testValue = -1;
		gameState.someStructArray[0, 1].testValue = 1;
		// Entries 0 and 1 reuse c and e, so when references are preserved they show the increments
		// made before that log, giving 33 44 50.
		gameState.someClassArray = new SerializationTests.GameStateTestClass[]
		{
			gameStateTestClass,
			gameStateTestClass2,
			new SerializationTests.GameStateTestClass
			{
				testValue = 50
			}
		};
		SaveGameSerializer.Save(text, gameState);
		// The load param's version stays at its default, Legacy.
		SerializationTests.GameState gameState2 = (SerializationTests.GameState)new SaveGameSerializer.LoadParamFilename
		{
			filename = text
		}.Load();
		Debug.Log(string.Concat(new object[]
		{
			"Save game loaded ",
			gameState2.someVariable,
			" ",
			gameState2.someProperty,
			" ",
			gameState2.a.testValue,
			" ",
			gameState2.b.testValue
		}));
		gameState2.c.testValue++;
		gameState2.d.testValue += 2;
		gameState2.e.testValue += 4;
		Debug.Log(string.Concat(new object[]
		{
			"test class ",
			gameState2.c.testValue,
			" ",
			gameState2.d.testValue,
			" ",
			gameState2.e.testValue
		}));
		Debug.Log("test string " + gameState2.SomeString);
		Debug.Log(string.Concat(new object[]
		{
			"test array ",
			gameState2.someArray.Length,
			" ",
			gameState2.someArray[0],
			" ",
			gameState2.someArray[1],
			" ",
			gameState2.someArray[2]
		}));
		Debug.Log(string.Concat(new object[]
		{
			"test struct ",
			gameState2.someStructArray.Length,
			" ",
			gameState2.someStructArray[0, 0].testValue,
			" ",
			gameState2.someStructArray[0, 1].testValue,
			" ",
			gameState2.someStructArray[1, 0].testValue,
			" ",
			gameState2.someStructArray[1, 1].testValue,
			" ",
			gameState2.someStructArray[2, 0].testValue,
			" ",
			gameState2.someStructArray[2, 1].testValue
		}));
		Debug.Log(string.Concat(new object[]
		{
			"test class ",
			gameState2.someClassArray.Length,
			" ",
			gameState2.someClassArray[0].testValue,
			" ",
			gameState2.someClassArray[1].testValue,
			" ",
			gameState2.someClassArray[2].testValue
		}));
	}
}
