// A short example of a caller of ConsoleInterface, run from the build's working folder:
//   Example.exe <destination folder> [target name ...]
// It loads the platforms, lists their targets, then makes the INT TOC of ExampleGame and copies the
// build to the folder and to the named targets of the PC platform.
using System;
using ConsoleInterface;

namespace ConsoleInterfaceExample
{
	class Program
	{
		static int Main(string[] Args)
		{
			if (Args.Length < 1)
			{
				Console.WriteLine("Usage: Example.exe <destination folder> [target name ...]");
				return 1;
			}

			TOCSettings Settings = new TOCSettings((Sender, Output) => Console.Write(Output.Message));
			Settings.ComputeCRC = true;
			Settings.DestinationPaths.Add(Args[0]);
			for (int Index = 1; Index < Args.Length; Index++)
			{
				Settings.TargetsToSync.Add(Args[Index]);
			}

			if (!DLLInterface.LoadCookerSyncManifest())
			{
				return 1;
			}
			DLLInterface.LoadPlatforms(PlatformType.All);
			foreach (Platform LoadedPlatform in DLLInterface.Platforms)
			{
				Console.WriteLine("Platform {0}", LoadedPlatform.Name);
				foreach (PlatformTarget Target in LoadedPlatform.Targets)
				{
					Console.WriteLine("  target {0}", Target.Name);
				}
			}

			bool bSynced = false;
			Platform PC = null;
			if (DLLInterface.TryGetPlatform(PlatformType.PC, ref PC))
			{
				// TargetSync makes the TOC of each of Settings.Languages (INT) first, then copies.
				bSynced = PC.TargetSync(Settings);
			}
			DLLInterface.UnloadPlatforms(PlatformType.All);
			return bSynced ? 0 : 1;
		}
	}
}
