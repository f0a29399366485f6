/*
 * Sandbox mission that mixes unit tests with a separate 2D physics experiment. OnStart sets
 * nations, teams and air support, collects the ServerUnits behind the public target lists, and
 * builds its own physics World with three driven bodies boxed in by four half-space walls. Each
 * server update counts down timers that trigger TestTowing once, Test2 once and Test3 repeatedly.
 * The same update then drives the three bodies and steps the world by 0.05 s, the step also used
 * for every countdown.
 */
using Kite;
using Kite.Physics2D;
using System.Collections.Generic;
using UnityEngine;

public class DinoTest2 : Mission
{
	public UnitPrototype geRifle;
	/// <summary>
	/// Train configuration passed to CallTrain in TestTowing.
	/// </summary>
	public TrainSetup trainSetup;
	
	/// <summary>
	/// Prototypes for body1, body2 and body3, in that order.
	/// </summary>
	public BodyPrototype bodyProto1;
	public BodyPrototype bodyProto2;
	public BodyPrototype bodyProto3;
	
	/// <summary>
	/// Settings used to build pilot1 at the end of OnStart.
	/// </summary>
	public PIDPilotPrototype pid;
	/// <summary>
	/// When set, the next update clears it and returns body1 to its start pose.
	/// </summary>
	public bool reset;
	
	PIDPilot pilot1;
	
	Body body1;
	Body body2;
	Body body3;
	
	/// <summary>
	/// Countdowns in seconds, reduced by 0.05 each server update. 5 s is about 100 updates before
	/// TestTowing, 6 s about 120 before Test2, and 2 s about 40 before each Test3.
	/// </summary>
	float timeToAction = 5f; // Time in seconds
	float timeToAction2 = 6f; // Time in seconds
	float timeToAction3 = 2f; // Time in seconds
	
	/// <summary>
	/// Reload value for timeToAction3, which makes Test3 repeat every 2 s.
	/// </summary>
	const float action3Interval = 2f; // Time in seconds

	/// <summary>
	/// Objects whose Unit components fill targetUnits at start; targets2 fills targetUnits2 the
	/// same way.
	/// </summary>
	public List<GameObject> targets = new List<GameObject>();
	private List<ServerUnit> targetUnits = new List<ServerUnit>();
	public List<GameObject> targets2 = new List<GameObject>();
	private List<ServerUnit> targetUnits2 = new List<ServerUnit>();
	/// <summary>
	/// A World instance created and stepped only by this mission, through the Step call at the end
	/// of OnServerUpdate.
	/// </summary>
	private World PhysicsWorld = new World();
	
	/// <summary>
	/// Thrust applied per update, and the speed at which body1 stops thrusting. maxSpeed also
	/// scales the velocity term in the steering of body2 and body3.
	/// </summary>
	public float acceleration = 1f;
	public float maxSpeed = 5f;
	/// <summary>
	/// Point that the PID pilot turns body1 toward.
	/// </summary>
	public Vec2 target = Vec2.zero;

	internal override void OnStart()
	{
		Debug.Log("Mission: StartGame\n");
		
		// Player3 copies whatever team Player1 holds at this moment, so later team changes to
		// Player1 are not followed.
		SetPlayerTeam( PlayerId.Player3, GameLogic.instance.GetPlayerTeam( PlayerId.Player1 ) );
		
		SetPlayerNation( PlayerId.Player1, Nation.Russian );
		SetPlayerCountry( PlayerId.Player1, Country.GreatBritain );
		
		SetPlayerNation( PlayerId.Player2, Nation.German );
		SetPlayerNation( PlayerId.Player3, Nation.Allied );
		SetPlayerNation( PlayerId.Player4, Nation.Russian );
		
		SetPlayerNation( PlayerId.Player5, Nation.Russian );
		SetPlayerNation( PlayerId.Player6, Nation.Russian );
		SetPlayerNation( PlayerId.Player7, Nation.Russian );
		SetPlayerNation( PlayerId.Player8, Nation.Russian );

		
		SetAirSupport (PlayerId.Player1, AircraftType.TacBomber, 10, 20);
		SetAirSupport( PlayerId.Player1, AircraftType.Recon, 10, 20 );
		SetAirSupport( PlayerId.Player1, AircraftType.HeavyBomber, 10, 20 );
		SetAirSupport( PlayerId.Player1, AircraftType.ParatrooperPlane, 10, 20 );
		
		SetAirSupport( PlayerId.Player2, AircraftType.TacBomber, 10, 20 );
		SetAirSupport( PlayerId.Player2, AircraftType.Recon, 10, 20 );
		SetAirSupport( PlayerId.Player2, AircraftType.HeavyBomber, 10, 20 );
		SetAirSupport( PlayerId.Player2, AircraftType.ParatrooperPlane, 10, 20 );
		
		// Player3 gets recon through AddAirSupport, while the other players are set through
		// SetAirSupport.
		AddAirSupport(PlayerId.Player3, AircraftType.Recon, 10, 20);
		
		// Unity's object truth test skips destroyed or missing entries. Each remaining entry must
		// carry a Unit component, because its serverUnit is read without a check.
		for (int i = 0, c = targets.Count; i < c; ++i)
		{
			if ( targets[i] )
			{
				var unit = targets[i].GetComponent<Unit>();
				targetUnits.Add( unit.serverUnit );
			}
		}
		
		for (int i = 0, c = targets2.Count; i < c; ++i)
		{
			if ( targets2[i] )
			{
				var unit = targets2[i].GetComponent<Unit>();
				targetUnits2.Add( unit.serverUnit );
			}
		}
		
		// The three bodies start at three corners of a ±500 square, facing 0, -45 and 45 degrees.
		body1 = PhysicsWorld.AddBody(bodyProto1, null, position: new Vec2(-500f, -500f), rotation: Angle.Zero);
		body2 = PhysicsWorld.AddBody(bodyProto2, null, position: new Vec2(-500f, 500f), rotation: Angle.FromDegrees(-45f));
		body3 = PhysicsWorld.AddBody(bodyProto3, null, position: new Vec2(500f, 500f), rotation: Angle.FromDegrees(45f));
		
		// Four half-space walls at ±600 on each axis, each with zero density and 0.9 restitution,
		// surround the ±500 start square. Their rotations step by 90 degrees.
		PhysicsWorld.AddBody(new BodyPrototype()
		                     {
			shape = Shape.ShapeType.HalfSpace,
			density = 0f,
			restitution = 0.9f,
			dragCoefficient = Vec2.zero,
			size = Vector3.zero
		}, null, position: new Vec2(0f, 600f), rotation: Angle.FromDegrees(180f));
	PhysicsWorld.AddBody(new BodyPrototype()
	                     {
		shape = Shape.ShapeType.HalfSpace,
		density = 0f,
		restitution = 0.9f,
		dragCoefficient = Vec2.zero,
		size = Vector3.zero
	}, null, position: new Vec2(0f, -600f), rotation: Angle.FromDegrees(0f));
PhysicsWorld.AddBody(new BodyPrototype()
	                     {
		shape = Shape.ShapeType.HalfSpace,
		density = 0f,
		restitution = 0.9f,
		dragCoefficient = Vec2.zero,
		size = Vector3.zero
	}, null, position: new Vec2(600f, 0f), rotation: Angle.FromDegrees(-90f));
	PhysicsWorld.AddBody(new BodyPrototype()
	                     {
		shape = Shape.ShapeType.HalfSpace,
		density = 0f,
		restitution = 0.9f,
		dragCoefficient = Vec2.zero,
		size = Vector3.zero
	}, null, position: new Vec2(-600f, 0f), rotation: Angle.FromDegrees(90f));

	// The pilot is built last, from the pid prototype. OnServerUpdate uses it on every update, so
	// it must exist before the first update.
	pilot1 = new PIDPilot(pid);
}
		
	internal override void OnUnitDied( ServerUnit unit )
	{
	}
	
	internal override void OnUnitEnteredLocation( string locationName, ServerUnit unit )
	{
	}
	
	internal override void OnUnitGroupWipedOut( UnitGroup unitGroup )
	{
	}
	
	internal override void OnUnitLeftLocation( string locationName, ServerUnit unit )
	{
	}
	
	protected override void OnServerUpdate()
	{
		// Once a countdown reaches zero or below, the outer check fails, so TestTowing and Test2
		// each fire only once. Float subtraction may take one update more than the exact count.
		if (timeToAction > 0)
		{
			timeToAction -= 0.05f;
			if (timeToAction <= 0)
			{
				TestTowing();
			}
		}
		if (timeToAction2 > 0)
		{
			timeToAction2 -= 0.05f;
			if (timeToAction2 <= 0)
			{
				Test2();
			}
		}
		if (timeToAction3 > 0)
		{
			timeToAction3 -= 0.05f;
			
			if (timeToAction3 <= 0)
			{
				// Reloading before the call keeps the 2 s period steady.
				timeToAction3 = action3Interval;
				Test3();
			}
		}
		
		if ( reset)
		{
			reset = false;
			body1.Reset (new Vec2(-500, -500), Angle.Zero);
		}
		
	 // body1 thrusts along its own heading at acceleration until its speed reaches maxSpeed, then
	 // coasts with zero force. Meanwhile the PID torque turns it toward target, using the 0.05 s
	 // step.
	 var ang1 = body1.rotation;
	var toWards1 = ang1.ToDir();
	var speed1 = body1.velocity.magnitude;
	var force1 = speed1 >= maxSpeed ? Vec2.zero : acceleration * toWards1;
	
	var torque1 = pilot1.Control (body1.position, ang1, target, 0.05f);
	body1.Control(force1, torque1, 1);
	
	
	Vec2 accSteering = (Vec2.zero - body1.position).normalized;
	
	var vel_normalized = body1.velocity.normalized / maxSpeed;
	
	var accelerationInTheDirectionOfTheTarget = accSteering;
	var thrustDir = (accelerationInTheDirectionOfTheTarget - accelerationInTheDirectionOfTheTarget * Vec2.Dot(accelerationInTheDirectionOfTheTarget, vel_normalized)).normalized;
	
	// body2 steers at the origin. The unit vector toward the origin is scaled by 1 minus its dot
	// product with the unit velocity divided by maxSpeed, then renormalised. With maxSpeed 5 that
	// factor stays between 0.8 and 1.2, so thrustDir is just the direction to the origin.
	accSteering = (Vec2.zero - body2.position).normalized;
	
	vel_normalized = body2.velocity.normalized / maxSpeed;
	
	accelerationInTheDirectionOfTheTarget = accSteering;
	thrustDir = (accelerationInTheDirectionOfTheTarget - accelerationInTheDirectionOfTheTarget * Vec2.Dot(accelerationInTheDirectionOfTheTarget, vel_normalized)).normalized;
	
	body2.Control(thrustDir * acceleration, 0, 1);
	

	
	accSteering = (Vec2.zero - body3.position).normalized;
	
	vel_normalized = body3.velocity.normalized / maxSpeed;
	
	accelerationInTheDirectionOfTheTarget = accSteering;
	thrustDir = (accelerationInTheDirectionOfTheTarget - accelerationInTheDirectionOfTheTarget * Vec2.Dot(accelerationInTheDirectionOfTheTarget, vel_normalized)).normalized;
	
	// body3 uses the same steering at 85% of the thrust.
	body3.Control(thrustDir * acceleration * 0.85f, 0, 1);
	
	// All three bodies receive their controls before this single step, so the step applies this
	// update's forces.
	PhysicsWorld.Step(0.05f);
	
	
	
	}
	
	protected void OnAirstrikeComplete( ServerUnit executor, UnitCommand cmd )
	{
		Debug.Log("Mission: Airstrike Complete\n");
	}
	
	/// <summary>
	/// Raises the level limits first, then calls a train along Route and Route2 for Player1. The
	/// train carries the targetUnits gathered in OnStart, with DestroyOnDone.
	/// </summary>
	void TestTowing()
	{
		IncreaseLevelLimits();
		CallTrain(trainSetup, "Route","Route2", PlayerId.Player1, targetUnits, Player.DeliveryFlags.DestroyOnDone, null, null);
	}
	
	void Test2()
	{
	}
	
	void Done(ServerUnit su, UnitCommand uc)
	{
	}
	
	void OpenDone(ServerUnit su, UnitCommand uc)
	{
	}
	
	void ConvoyLeaderDone(ServerUnit su, UnitCommand uc)
	{
	}
	
	void HitchDone( ServerUnit executor, UnitCommand command )
	{
	}
	
	void Test3()
	{
	}
	
	void AircraftListenerDelegate(ServerUnit executor, Vector3 targetPosition)
	{
		Debug.Log(">>>>>>>>>>>>>>>>> AIRCRAFT " + executor.name + " CALLED AT " + targetPosition);
	}
}
