// The skirmish maps' railway: Unity scene and asset content the repository does not hold. Each station's rails are the
// game's own splines (a Spline with SplineNode points) under the mission object, where GameLogic registers them by name:
// "<station>_RouteIn_0", from the map's edge to the platform, and "<station>_RouteOut_0", from the platform to the other
// edge. The MultiplayerPrototype's train (TrainSetup) is a locomotive, a coal car and flat cars, and what the station sells
// is a truck with riflemen aboard: all plainest placeholder vehicles (a blank model with the parts the game's vehicle
// model reads: a body, four wheels, a towing hook and a coupling; a flat car's cargo mounts and the exit its cargo drives
// off by).
using UnityEngine;

static class SkirmishRailway
{
	// The rails run past a station 15 m out towards the map's edge, with the station on the train's right: southwards
	// on the east side, northwards on the west.
	public static void Rails(string station, Vector3 at, Transform design)
	{
		float side = Mathf.Sign(at.x);
		var rail = new Vector3(at.x + 15f * side, 0f, at.z);
		var ahead = new Vector3(0f, 0f, -side);
		Route(station + "_RouteIn_0", design, rail - ahead * 120f, rail - ahead * 60f, rail);
		Route(station + "_RouteOut_0", design, rail, rail + ahead * 60f, rail + ahead * 120f);
	}

	static void Route(string name, Transform design, params Vector3[] points)
	{
		var spline = Kit.Obj(name, design, typeof(Spline));
		for (int i = 0; i < points.Length; i++) Kit.Obj("Node" + i, spline.transform, typeof(SplineNode)).transform.position = points[i];
	}

	public static TrainSetup Train(Transform content) => new TrainSetup
	{
		locomotive = Vehicle("Locomotive", Subtype.None, AuxiliaryType.Train, TowingMode.Normal, 0, 60f, content),
		coalCar = Vehicle("CoalCar", Subtype.None, AuxiliaryType.Train, TowingMode.Cascade, 0, 60f, content),
		conflat = Vehicle("Conflat", Subtype.None, AuxiliaryType.Train, TowingMode.Cascade, 2, 60f, content),
	};

	// The truck the station sells: a driver of the given crew type and room for three passengers.
	public static UnitPrototype Truck(UnitPrototype crew, Transform content)
	{
		var truck = Vehicle("Truck", Subtype.Transporter, AuxiliaryType.None, TowingMode.Normal, 0, 40f, content);
		truck.crewType = crew;
		truck.crewNumber = truck.driverCrew = 1;
		truck.passengerNumber = 3;
		return truck;
	}

	// A vehicle as the placeholder rifleman is made (MissionContent.Prototype): an asset with a unit and vehicle feedback
	// skeleton, a driver of the given speed (km/h), blank art, and a model 10 m long whose cargo mounts stand along its middle and whose exit is on its right.
	static UnitPrototype Vehicle(string name, Subtype subtype, AuxiliaryType aux, TowingMode towing, int mounts, float kph, Transform content)
	{
		var proto = MissionContent.NoArt(Kit.Asset<UnitPrototype>());
		MissionContent.NoArt(proto.feedback);
		proto.name = name;
		proto.type = proto.feedback.unitType = UnitType.Vehicle;
		proto.subtype = subtype;
		proto.auxType = aux;
		proto.towingMode = towing;
		proto.hp = 500;
		proto.sight = 40f;
		proto.unitSize = 3f;
		// A flat car's mounts are its room: it takes no passengers.
		proto.cargoAndPassangersShareSpace = false;
		proto.unitSkeleton = Kit.Obj(name, content, typeof(Unit), typeof(VehicleFeedback));
		proto.unitSkeleton.GetComponent<Unit>().prototype = proto;
		var model = proto.feedback.model = Kit.Obj(name + " model", content, typeof(MeshRenderer));
		Part("body", model, 0f, 1f, 0f);
		Part("wheel_front_1", model, -1f, 0.5f, 3.5f);
		Part("wheel_front_2", model, 1f, 0.5f, 3.5f);
		Part("wheel_3", model, -1f, 0.5f, -3.5f);
		Part("wheel_4", model, 1f, 0.5f, -3.5f);
		// Coupled at both ends: its hook in front (to the car or locomotive ahead), its coupling behind.
		Part(VehicleServerModel.hookName, model, 0f, 0.5f, 5f);
		Part(VehicleServerModel.couplingName, model, 0f, 0.5f, -5f);
		for (int i = 1; i <= mounts; i++) Part("vehicle_mount_" + i.ToString("00"), model, 0f, 1.5f, 5f - 10f * i / (mounts + 1));
		if (mounts > 0) Part("entrance_01", model, 2f, 0f, 0f).transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
		proto.drivers = new[] { new DriverInfo { properties = new DriverProperties { type = DriverType.PathDriver, moveSpeed = kph } } };
		proto.gunners = new GunnerInfo[0];
		return proto;
	}

	static GameObject Part(string name, GameObject model, float x, float y, float z)
	{
		var part = Kit.Obj(name, model.transform);
		part.transform.localPosition = new Vector3(x, y, z);
		return part;
	}
}
