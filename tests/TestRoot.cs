using System;
using System.Collections.Generic;
using System.IO;
using ConsoleInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConsoleInterface.Tests
{
	/// <summary>
	/// Lays out, once a process, a root folder as a caller's tool has it: Root/Binaries is the working
	/// folder (the manifest, the tools DLL with two targets, a hosts file) and Root/ExampleGame the
	/// game's files.
	/// </summary>
	public abstract class RootTest
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "ConsoleInterfaceTests-" + System.Diagnostics.Process.GetCurrentProcess().Id, "Root");
		public static readonly string Game = Path.Combine(Root, "ExampleGame");
		public static readonly List<OutputEventArgs> Output = new List<OutputEventArgs>();

		static RootTest()
		{
			string Build = Path.GetDirectoryName(typeof(RootTest).Assembly.Location);
			string Binaries = Path.Combine(Root, "Binaries");
			Directory.CreateDirectory(Path.Combine(Binaries, "Win32", "Targets", "DevKitA"));
			Directory.CreateDirectory(Path.Combine(Binaries, "Win32", "Targets", "DevKitB"));
			Directory.CreateDirectory(Path.Combine(Binaries, "PS3"));
			Directory.CreateDirectory(Path.Combine(Binaries, "drivers", "etc"));
			File.Copy(Path.Combine(Build, "CookerSync.xml"), Path.Combine(Binaries, "CookerSync.xml"));
			File.Copy(Path.Combine(Build, "Win32", "WindowsTools.dll"), Path.Combine(Binaries, "Win32", "WindowsTools.dll"));
			// A library with no GetConsoleSupport export stands for a broken tools DLL.
			File.Copy(Path.Combine(Build, "libkernel32.so"), Path.Combine(Binaries, "PS3", "PS3Tools.dll"));
			File.WriteAllText(Path.Combine(Binaries, "drivers", "etc", "hosts"), "# hosts\n127.0.0.5\tdevkit-five\n");
			WriteGameFile("Config/A.ini", "[A]");
			WriteGameFile("CookedPC/Sub/b.upk", "bbbb");
			WriteGameFile("CookedPC/c.tmp", "temporary");
			WriteGameFile("CookedPC/s_INT.upk", "int");
			WriteGameFile("CookedPC/s_FRA.upk", "fra");
			WriteGameFile("Movies/intro.bik", "movie");
			WriteGameFile("Movies/Low/intro.bik", "low");
			Directory.SetCurrentDirectory(Binaries);
		}

		public static void WriteGameFile(string Name, string Text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Game, Name)));
			File.WriteAllText(Path.Combine(Game, Name), Text);
		}

		/// <summary>
		/// Settings whose output lines are kept in Output.
		/// </summary>
		public static TOCSettings NewSettings()
		{
			Output.Clear();
			return new TOCSettings((Sender, Args) => Output.Add(Args));
		}

		public static Platform LoadPC()
		{
			Assert.True(DLLInterface.LoadCookerSyncManifest());
			DLLInterface.LoadPlatforms(PlatformType.All);
			Platform PC = null;
			Assert.True(DLLInterface.TryGetPlatform(PlatformType.PC, ref PC));
			return PC;
		}

		/// <summary>
		/// The output lines that start with Start, without their line ends.
		/// </summary>
		public static List<string> Lines(string Start)
		{
			List<string> Result = new List<string>();
			foreach (OutputEventArgs Line in Output)
			{
				if (Line.Message.StartsWith(Start))
				{
					Result.Add(Line.Message.TrimEnd());
				}
			}
			return Result;
		}

		public static string[] Files(string Folder)
		{
			string[] Result = Directory.GetFiles(Folder, "*", SearchOption.AllDirectories);
			for (int Index = 0; Index < Result.Length; Index++)
			{
				Result[Index] = Result[Index].Substring(Folder.Length + 1);
			}
			Array.Sort(Result, StringComparer.Ordinal);
			return Result;
		}
	}
}
