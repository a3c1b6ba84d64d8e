// Stand-in for the outside UnrealControls assembly: only the two members that ConsoleInterface
// calls. The working folder is a tool's Binaries folder; the folder above it is the root that holds
// the game folders.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnrealControls
{
	public static class DefaultTargetDirectory
	{
		/// <summary>
		/// The folder name that builds are copied under on a target: the name of the root folder.
		/// </summary>
		public static string GetDefaultTargetDirectory()
		{
			return new DirectoryInfo(Path.GetFullPath("..")).Name;
		}
	}

	public static class GameLocator
	{
		/// <summary>
		/// The games in the root folder: each folder named "[Name]Game" gives "[Name]".
		/// </summary>
		public static List<string> LocateGames()
		{
			List<string> Games = new List<string>();
			foreach (DirectoryInfo Folder in new DirectoryInfo(Path.GetFullPath("..")).GetDirectories("*Game"))
			{
				if (Folder.Name.Length > 4)
				{
					Games.Add(Folder.Name.Substring(0, Folder.Name.Length - 4));
				}
			}
			return Games;
		}
	}
}
