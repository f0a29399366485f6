/*
 * Reads and writes saved games, profiles and in-memory game state with BinaryWriter, BinaryReader
 * and KiteSerializer. A full save holds an optional SavedGameInfo header, then a profile block
 * written by the PlayerProfile instance under a version name, then the object graph. The Load
 * overloads read in that same order and read the header only to get past it. LoadParam subclasses
 * let callers load and save through a file or a byte array alike. The incremental save keeps its
 * writer and stream in static fields, so SaveCollectByteStart must come before CollectSaveData,
 * IsSerialising and GetSaveBytes, and Cleanup ends it.
 */
using Kite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class SaveGameSerializer
{
	/// <summary>
	/// Header stored at the front of a save, and also the entry type listed for the load UI;
	/// loadParam is filled in by GetSavedGameInfos and is not part of the stored bytes.
	/// </summary>
	public class SavedGameInfo
	{
		public string mission;

		public string difficulty;

		public DateTime date;

		public TimeSpan timePlayed;

		public SaveGameSerializer.LoadParam loadParam;

		public string version;

		public byte[] screenshot;

		public const int screenshotWidth = 480;

		public const int screenshotHeight = 270;

		public const int screenshotFormat = 3;

		/// <summary>
		/// Writes fields in the exact order Deserialize reads them; screenshot must be non-null,
		/// and its length goes first so the reader knows how many bytes follow.
		/// </summary>
		public void Serialize(BinaryWriter writer)
		{
			writer.Write(this.mission);
			writer.Write(this.difficulty);
			writer.Write(this.date.ToBinary());
			writer.Write(this.timePlayed.TotalSeconds);
			writer.Write(this.version);
			writer.Write(this.screenshot.Length);
			writer.Write(this.screenshot);
		}

		/// <summary>
		/// Returns null instead of throwing for any unreadable or rejected header: a legacy mission
		/// prefix, a mission that is not a Missions name, or a version outside 1.08 to 1.15. Every
		/// field is read before those checks, so on a rejection the reader still ends up past the
		/// header.
		/// </summary>
		public static SaveGameSerializer.SavedGameInfo Deserialize(BinaryReader reader)
		{
			SaveGameSerializer.SavedGameInfo result = null;
			try
			{
				result = new SaveGameSerializer.SavedGameInfo
				{
					mission = reader.ReadString(),
					difficulty = reader.ReadString(),
					date = DateTime.FromBinary(reader.ReadInt64()),
					timePlayed = TimeSpan.FromSeconds(reader.ReadDouble()),
					version = reader.ReadString()
				};
				int count = reader.ReadInt32();
				result.screenshot = reader.ReadBytes(count);
				if (result.mission.StartsWith("SuddenStrike4"))
				{
					Debug.LogFormat("Could not deserialize SavedGameInfo from stream! This should appear as an incompatible saved game in the load-save UI. Reason: Data starts with legacy version.", new object[0]);
					return null;
				}
				// The parsed value is discarded; Enum.Parse serves only as a check, throwing for a
				// name not in Missions so the catch returns null.
				Enum.Parse(typeof(Missions), result.mission);
				// A comma becomes a dot, so "v1,10" splits the same way as "v1.10".
				result.version = result.version.Replace(',', '.');
				string[] versionParts = result.version.Replace("v", string.Empty).Split(new char[]
				{
					'.'
				});
				// Only major.minor are used, so "v1.12.3" parses as 1.12. A version with no dot
				// leaves versionParts[1] out of range, which the catch turns into null.
				float rhs = float.Parse(string.Format("{0}.{1}", versionParts[0], versionParts[1]), NumberStyles.Float, CultureInfo.InvariantCulture);
				// The bounds are inclusive and treat major.minor as a decimal: "v1.09" gives 1.09
				// and passes, while "v1.9" gives 1.9 and fails because 1.9 > 1.15.
				if (rhs < 1.08f || rhs > 1.15f)
				{
					Debug.LogFormat("Could not deserialize SavedGameInfo from stream. This should appear as an incompatible saved game in the load-save UI. Reason: Version check fails.", new object[0]);
					return null;
				}
				return result;
			}
			catch (Exception)
			{
				Debug.LogFormat("Could not deserialize SavedGameInfo from stream! This should appear as an incompatible saved game in the load-save UI.", new object[0]);
			}
			return null;
		}
	}

	/// <summary>
	/// Selects how a save's profile block is read: Legacy picks ReadProfileFromLegacyReplay in
	/// Load, and any other value picks ReadProfileFromReplay.
	/// </summary>
	public enum SaveGameVersion
	{
		Legacy,
		SuddenStrike4_Addon1_1_0,
		SuddenStrike4_Addon2_1_0
	}

	public abstract class LoadParam
	{
		/// <summary>
		/// Defaults to Legacy, the enum's first member; callers must assign it before Load, which
		/// passes it on to choose the profile reader.
		/// </summary>
		public SaveGameSerializer.SaveGameVersion version;

		public abstract bool IsQuickSave
		{
			get;
		}

		public abstract SaveGameSerializer.SaveGameVersion GetVersionAndSceneName(out string sceneName);

		public abstract void Save(byte[] data);

		public abstract object Load();

		public abstract void Delete();
	}

	public class LoadParamFilename : SaveGameSerializer.LoadParam
	{
		public string filename;

		public override bool IsQuickSave
		{
			get
			{
				// A case-sensitive match anywhere in the full path, so a folder with "QuickSave"
				// in its name marks every save inside it.
				return this.filename.Contains("QuickSave");
			}
		}

		public override SaveGameSerializer.SaveGameVersion GetVersionAndSceneName(out string sceneName)
		{
			return SaveGameSerializer.GetVersionAndSceneName(this.filename, out sceneName);
		}

		public override void Save(byte[] data)
		{
			SaveGameSerializer.WriteRawDataToFile(this.filename, data);
		}

		public override object Load()
		{
			return SaveGameSerializer.Load(this.filename, this.version);
		}

		public override void Delete()
		{
			File.Delete(this.filename);
		}
	}

	/// <summary>
	/// Read-only view over an in-memory save: loading and version lookup work, while IsQuickSave,
	/// Save and Delete throw NotSupportedException.
	/// </summary>
	public class LoadParamBytes : SaveGameSerializer.LoadParam
	{
		public byte[] bytes;

		public override bool IsQuickSave
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public override SaveGameSerializer.SaveGameVersion GetVersionAndSceneName(out string sceneName)
		{
			return SaveGameSerializer.GetVersionAndSceneName(this.bytes, out sceneName);
		}

		public override void Save(byte[] data)
		{
			throw new NotSupportedException();
		}

		public override object Load()
		{
			return SaveGameSerializer.Load(this.bytes, this.version);
		}

		public override void Delete()
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// The writers below call ToString() on the enum member itself rather than on this constant, so
	/// changing this constant alone does not change the version name written into saves.
	/// </summary>
	internal const SaveGameSerializer.SaveGameVersion currentVersion = SaveGameSerializer.SaveGameVersion.SuddenStrike4_Addon1_1_0;

	/// <summary>
	/// Names each new save by local time down to the millisecond (17 digits), so two calls in the
	/// same millisecond get the same path.
	/// </summary>
	public static SaveGameSerializer.LoadParam GetNewLoadParam()
	{
		return new SaveGameSerializer.LoadParamFilename
		{
			filename = GameLogic.GetSaveGameFilePath(DateTime.Now.ToString("yyyyMMddHHmmssfff"))
		};
	}

	/// <summary>
	/// Every quick save resolves to the same path, so saving through WriteRawDataToFile overwrites
	/// the previous one.
	/// </summary>
	public static SaveGameSerializer.LoadParam GetQuickSaveLoadParam()
	{
		return new SaveGameSerializer.LoadParamFilename
		{
			filename = GameLogic.GetSaveGameFilePath("QuickSave")
		};
	}

	/// <summary>
	/// A bare object graph with no header and no profile block; DeserializeObject and
	/// LoadProfile(byte[]) read this layout.
	/// </summary>
	public static byte[] SerializeObject(object o)
	{
		byte[] bytes;
		using (MemoryStream memoryStream = new MemoryStream())
		{
			using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
			{
				KiteSerializer.ObjectWriter objectWriter = new KiteSerializer.ObjectWriter();
				objectWriter.writer = binaryWriter;
				objectWriter.WriteObject(o, true);
				bytes = memoryStream.ToArray();
			}
		}
		return bytes;
	}

	public static object DeserializeObject(byte[] bytes)
	{
		object result;
		using (MemoryStream memoryStream = new MemoryStream(bytes))
		{
			using (BinaryReader binaryReader = new BinaryReader(memoryStream))
			{
				KiteSerializer.ObjectReader objectReader = new KiteSerializer.ObjectReader();
				objectReader.reader = binaryReader;
				result = objectReader.ReadObjectResult();
			}
		}
		return result;
	}

	/// <summary>
	/// The profile block, then the object graph, with no header; this is the same layout Save
	/// writes to a file.
	/// </summary>
	public static byte[] SerializeGameState(object o)
	{
		byte[] bytes;
		using (MemoryStream memoryStream = new MemoryStream())
		{
			using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
			{
				MetaGameSingleton<PlayerProfile>.instance.WriteProfileToReplay(binaryWriter, SaveGameSerializer.SaveGameVersion.SuddenStrike4_Addon1_1_0.ToString());
				KiteSerializer.ObjectWriter objectWriter = new KiteSerializer.ObjectWriter();
				objectWriter.writer = binaryWriter;
				objectWriter.WriteObject(o, true);
				bytes = memoryStream.ToArray();
			}
		}
		return bytes;
	}

	/// <summary>
	/// The full save layout: header, profile block, object graph; a null header is left out.
	/// </summary>
	public static byte[] SerializeGameStateWithHeader(object o, SaveGameSerializer.SavedGameInfo header)
	{
		byte[] bytes;
		using (MemoryStream memoryStream = new MemoryStream())
		{
			using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
			{
				if (header != null)
				{
					header.Serialize(binaryWriter);
				}
				MetaGameSingleton<PlayerProfile>.instance.WriteProfileToReplay(binaryWriter, SaveGameSerializer.SaveGameVersion.SuddenStrike4_Addon1_1_0.ToString());
				KiteSerializer.ObjectWriter objectWriter = new KiteSerializer.ObjectWriter();
				objectWriter.writer = binaryWriter;
				objectWriter.WriteObject(o, true);
				bytes = memoryStream.ToArray();
			}
		}
		return bytes;
	}

	/// <summary>
	/// FileMode.Create truncates an existing file, and Write(byte[]) adds no length prefix, so the
	/// file ends up byte-for-byte equal to data. filename needs a directory part, because
	/// CreateDirectory rejects the empty name that GetDirectoryName returns otherwise.
	/// </summary>
	public static void WriteRawDataToFile(string filename, byte[] data)
	{
		Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filename));
		using (FileStream fileStream = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.None))
		{
			using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
			{
				binaryWriter.Write(data);
			}
		}
	}

	/// <summary>
	/// Lists every .savegame and .savegame2 file under the save directory, including subfolders,
	/// oldest write first. Each file yields exactly one entry: its header if Deserialize accepts
	/// it, or otherwise a placeholder named after the file, dated by its UTC write time and marked
	/// "incompatible". Both kinds carry a LoadParamFilename for the file.
	/// </summary>
	public static List<SaveGameSerializer.SavedGameInfo> GetSavedGameInfos()
	{
		List<SaveGameSerializer.SavedGameInfo> list = new List<SaveGameSerializer.SavedGameInfo>();
		string saveGameDirectory = GameLogic.GetSaveGameDirectory();
		Directory.CreateDirectory(saveGameDirectory);
		DirectoryInfo directoryInfo = new DirectoryInfo(saveGameDirectory);
		List<FileInfo> list2 = new List<FileInfo>();
		list2.AddRange(directoryInfo.GetFiles("*.savegame", SearchOption.AllDirectories));
		list2.AddRange(directoryInfo.GetFiles("*.savegame2", SearchOption.AllDirectories));
		list2 = (from p in list2
		orderby p.LastWriteTime
		select p).ToList<FileInfo>();
		foreach (FileInfo fileInfo in list2)
		{
			using (FileStream fileStream = File.Open(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				SaveGameSerializer.SavedGameInfo savedGameInfoFromStream = SaveGameSerializer.GetSavedGameInfoFromStream(fileStream);
				if (savedGameInfoFromStream != null)
				{
					savedGameInfoFromStream.loadParam = new SaveGameSerializer.LoadParamFilename
					{
						filename = fileInfo.FullName
					};
					list.Add(savedGameInfoFromStream);
				}
				else
				{
					SaveGameSerializer.SavedGameInfo item = new SaveGameSerializer.SavedGameInfo
					{
						mission = System.IO.Path.GetFileNameWithoutExtension(fileInfo.Name),
						date = fileInfo.LastWriteTime.ToUniversalTime(),
						version = "incompatible",
						loadParam = new SaveGameSerializer.LoadParamFilename
						{
							filename = fileInfo.FullName
						}
					};
					list.Add(item);
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Disposing the BinaryReader also closes the stream, so the caller cannot read from it
	/// afterwards.
	/// </summary>
	private static SaveGameSerializer.SavedGameInfo GetSavedGameInfoFromStream(Stream stream)
	{
		SaveGameSerializer.SavedGameInfo result;
		using (BinaryReader binaryReader = new BinaryReader(stream))
		{
			result = SaveGameSerializer.SavedGameInfo.Deserialize(binaryReader);
		}
		return result;
	}

	/// <summary>
	/// Writes the profile block and object graph straight to filename with no header; unlike
	/// WriteRawDataToFile, it does not create the directory.
	/// </summary>
	public static void Save(string filename, object o)
	{
		using (FileStream fileStream = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.None))
		{
			using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
			{
				MetaGameSingleton<PlayerProfile>.instance.WriteProfileToReplay(binaryWriter, SaveGameSerializer.SaveGameVersion.SuddenStrike4_Addon1_1_0.ToString());
				KiteSerializer.ObjectWriter objectWriter = new KiteSerializer.ObjectWriter();
				objectWriter.writer = binaryWriter;
				objectWriter.WriteObject(o, true);
			}
		}
	}

	/// <summary>
	/// Copies the old file next to itself with a "backup_" prefix before overwriting it, e.g.
	/// "saves/profile.bin" to "saves/backup_profile.bin". Only '/' is searched, so a path without
	/// one gets the prefix at its very start. Any failure is swallowed; a message box appears only
	/// when MessageBoxUI exists.
	/// </summary>
	public static void SaveProfile(string filename, object o)
	{
		try
		{
			if (File.Exists(filename))
			{
				string text = filename.Insert(filename.LastIndexOf("/") + 1, "backup_");
				File.Copy(filename, text, true);
			}
			using (FileStream fileStream = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
				{
					KiteSerializer.ObjectWriter objectWriter = new KiteSerializer.ObjectWriter();
					objectWriter.writer = binaryWriter;
					objectWriter.WriteObject(o, true);
				}
			}
		}
		catch (Exception)
		{
			if (MonoBehaviourSingleton<MessageBoxUI>.instance)
			{
				MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.Ok, "FailedToSaveProfile", true);
			}
		}
	}

	/// <summary>
	/// GetBuffer returns the stream's whole internal array, which can be longer than the bytes
	/// written, so the result may end in unused bytes; the other serializers use ToArray, which
	/// trims them.
	/// </summary>
	public static byte[] GetProfileBytes(object o)
	{
		byte[] buffer;
		using (MemoryStream memoryStream = new MemoryStream())
		{
			using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
			{
				KiteSerializer.ObjectWriter objectWriter = new KiteSerializer.ObjectWriter();
				objectWriter.writer = binaryWriter;
				objectWriter.WriteObject(o, true);
				buffer = memoryStream.GetBuffer();
			}
		}
		return buffer;
	}

	/// <summary>
	/// State of the single incremental save, shared by SaveCollectByteStart, CollectSaveData,
	/// IsSerialising, GetSaveBytes and Cleanup; starting a new save replaces both fields.
	/// </summary>
	private static KiteSerializer.ObjectWriter objectWriterAsync = new KiteSerializer.ObjectWriter();

	private static MemoryStream memoryStreamAsync = new MemoryStream();

	/// <summary>
	/// Writes the header and profile block at once, then hands the object to a fresh writer with
	/// false where the synchronous paths pass true. Callers then call CollectSaveData while
	/// IsSerialising reports a non-empty queue. The BinaryWriter is not disposed, so
	/// memoryStreamAsync stays open for GetSaveBytes.
	/// </summary>
	public static void SaveCollectByteStart(object o, SaveGameSerializer.SavedGameInfo header)
	{
		SaveGameSerializer.memoryStreamAsync = new MemoryStream();
		BinaryWriter binaryWriter = new BinaryWriter(SaveGameSerializer.memoryStreamAsync);
		if (header != null)
		{
			header.Serialize(binaryWriter);
		}
		MetaGameSingleton<PlayerProfile>.instance.WriteProfileToReplay(binaryWriter, SaveGameSerializer.SaveGameVersion.SuddenStrike4_Addon1_1_0.ToString());
		SaveGameSerializer.objectWriterAsync = new KiteSerializer.ObjectWriter();
		SaveGameSerializer.objectWriterAsync.writer = binaryWriter;
		SaveGameSerializer.objectWriterAsync.WriteObject(o, false);
	}

	/// <summary>
	/// Reads past the header, then lets the PlayerProfile instance read the version and scene name
	/// from the profile block; the object graph is not read. The byte-array overload does the same.
	/// </summary>
	public static SaveGameSerializer.SaveGameVersion GetVersionAndSceneName(string filename, out string sceneName)
	{
		SaveGameSerializer.SaveGameVersion result = SaveGameSerializer.SaveGameVersion.Legacy;
		sceneName = string.Empty;
		using (FileStream fileStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			using (BinaryReader binaryReader = new BinaryReader(fileStream))
			{
				SaveGameSerializer.SavedGameInfo.Deserialize(binaryReader);
				result = MetaGameSingleton<PlayerProfile>.instance.GetVersionAndSceneName(binaryReader, out sceneName);
			}
		}
		return result;
	}

	public static SaveGameSerializer.SaveGameVersion GetVersionAndSceneName(byte[] bytes, out string sceneName)
	{
		SaveGameSerializer.SaveGameVersion result = SaveGameSerializer.SaveGameVersion.Legacy;
		sceneName = string.Empty;
		using (MemoryStream memoryStream = new MemoryStream(bytes))
		{
			using (BinaryReader binaryReader = new BinaryReader(memoryStream))
			{
				SaveGameSerializer.SavedGameInfo.Deserialize(binaryReader);
				result = MetaGameSingleton<PlayerProfile>.instance.GetVersionAndSceneName(binaryReader, out sceneName);
			}
		}
		return result;
	}

	/// <summary>
	/// Reads in the order the writers wrote: the header (result ignored), then the profile block
	/// into the PlayerProfile instance using the reader that version selects, then the object
	/// graph, which is returned. Exceptions from any step propagate.
	/// </summary>
	public static object Load(string filename, SaveGameSerializer.SaveGameVersion version)
	{
		object result;
		using (FileStream fileStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			using (BinaryReader binaryReader = new BinaryReader(fileStream))
			{
				SaveGameSerializer.SavedGameInfo.Deserialize(binaryReader);
				if (version == SaveGameSerializer.SaveGameVersion.Legacy)
				{
					MetaGameSingleton<PlayerProfile>.instance.ReadProfileFromLegacyReplay(binaryReader);
				}
				else
				{
					MetaGameSingleton<PlayerProfile>.instance.ReadProfileFromReplay(binaryReader);
				}
				KiteSerializer.ObjectReader objectReader = new KiteSerializer.ObjectReader();
				objectReader.reader = binaryReader;
				result = objectReader.ReadObjectResult();
			}
		}
		return result;
	}

	/// <summary>
	/// Reads a bare object graph as SaveProfile writes it; a missing, locked or corrupt file
	/// returns null instead of throwing.
	/// </summary>
	public static object LoadProfile(string filename)
	{
		object result;
		try
		{
			using (FileStream fileStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				using (BinaryReader binaryReader = new BinaryReader(fileStream))
				{
					KiteSerializer.ObjectReader objectReader = new KiteSerializer.ObjectReader();
					objectReader.reader = binaryReader;
					result = objectReader.ReadObjectResult();
				}
			}
		}
		catch (Exception)
		{
			result = null;
		}
		return result;
	}

	public static object Load(byte[] bytes, SaveGameSerializer.SaveGameVersion version)
	{
		object result;
		using (MemoryStream memoryStream = new MemoryStream(bytes))
		{
			using (BinaryReader binaryReader = new BinaryReader(memoryStream))
			{
				SaveGameSerializer.SavedGameInfo.Deserialize(binaryReader);
				if (version == SaveGameSerializer.SaveGameVersion.Legacy)
				{
					MetaGameSingleton<PlayerProfile>.instance.ReadProfileFromLegacyReplay(binaryReader);
				}
				else
				{
					MetaGameSingleton<PlayerProfile>.instance.ReadProfileFromReplay(binaryReader);
				}
				KiteSerializer.ObjectReader objectReader = new KiteSerializer.ObjectReader();
				objectReader.reader = binaryReader;
				result = objectReader.ReadObjectResult();
			}
		}
		return result;
	}

	/// <summary>
	/// Unlike the file overload, exceptions here are not caught.
	/// </summary>
	public static object LoadProfile(byte[] bytes)
	{
		return SaveGameSerializer.DeserializeObject(bytes);
	}

	/// <summary>
	/// Ends the incremental save: IsSerialising then reports false and GetSaveBytes returns null,
	/// while CollectSaveData throws until SaveCollectByteStart runs again.
	/// </summary>
	public static void Cleanup()
	{
		SaveGameSerializer.objectWriterAsync = null;
		SaveGameSerializer.memoryStreamAsync = null;
	}

	/// <summary>
	/// False after Cleanup, and also while the async writer's QueueCount is zero.
	/// </summary>
	public static bool IsSerialising()
	{
		return SaveGameSerializer.objectWriterAsync != null && SaveGameSerializer.objectWriterAsync.QueueCount != 0;
	}

	/// <summary>
	/// Calls the writer's FlushObjectQueuePartBasedOnTime; it requires SaveCollectByteStart first
	/// and throws a NullReferenceException after Cleanup.
	/// </summary>
	public static void CollectSaveData()
	{
		SaveGameSerializer.objectWriterAsync.FlushObjectQueuePartBasedOnTime();
	}

	/// <summary>
	/// Copies everything written to the stream so far; returns null after Cleanup.
	/// </summary>
	public static byte[] GetSaveBytes()
	{
		if (SaveGameSerializer.memoryStreamAsync == null)
		{
			return null;
		}
		return SaveGameSerializer.memoryStreamAsync.ToArray();
	}
}
