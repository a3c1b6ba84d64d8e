/*
 * Tests Platform.TargetSync end to end on the RootTest layout, copying the INT build to a folder
 * and to named PC targets, and through a copy that is retried. Each run writes the TOC and then
 * copies only changed files, so a repeat run copies only PCTOC.txt, which is rewritten. Lines
 * starting "Copying" or "Would copy" show what was or would be copied.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace ConsoleInterface.Tests
{
	public class SyncTests : RootTest
	{
		/// <summary>
		/// These paths are relative to the Root folder made under each destination: c.tmp,
		/// s_FRA.upk and the movies are not copied.
		/// </summary>
		static readonly string[] GameFiles = { @"ExampleGame/Config/A.ini", @"ExampleGame/CookedPC/Sub/b.upk", @"ExampleGame/CookedPC/s_INT.upk", @"ExampleGame/PCTOC.txt" };

		[Fact]
		public void TargetSyncCopiesTheBuildToAFolderOnce()
		{
			Platform PC = LoadPC();
			string Dest = Path.Combine(Root, "..", "FolderDest");
			TOCSettings Settings = NewSettings();
			Settings.DestinationPaths.Add(Dest);

			Assert.True(PC.TargetSync(Settings));
			// Files go under a folder named after the root folder, here Root.
			Assert.Equal(GameFiles, Files(Path.Combine(Dest, "Root")));
			Assert.Equal("[A]", File.ReadAllText(Path.Combine(Dest, "Root", "ExampleGame", "Config", "A.ini")));

			Settings = NewSettings();
			Settings.DestinationPaths.Add(Dest);
			Assert.True(PC.TargetSync(Settings));
			// The path shown is the destination, then "\Root/", then the TOC name without its
			// leading "..\".
			Assert.Equal(new[] { @"Copying ..\ExampleGame\PCTOC.txt to " + Dest + @"\Root/ExampleGame\PCTOC.txt" }, Lines("Copying").ToArray());

			WriteGameFile("Config/A.ini", "[A]");
			Settings = NewSettings();
			Settings.DestinationPaths.Add(Dest);
			// NoSync reports the changed A.ini as "Would copy" and copies nothing.
			Settings.NoSync = true;
			Assert.True(PC.TargetSync(Settings));
			Assert.Empty(Lines("Copying"));
			Assert.Contains(@"Would copy ..\ExampleGame\Config\A.ini to " + Dest + @"\Root/ExampleGame\Config\A.ini", Lines("Would copy"));

			// A copy that fails once (its source is away) and succeeds on its retry, 30 seconds later,
			// does not fail the sync.
			Dest = Path.Combine(Root, "..", "RetryDest");
			string Source = Path.Combine(Game, "Config", "A.ini");
			// The handler moves A.ini away as its copy starts and back when the write error is
			// reported, so only the first attempt fails.
			Settings = new TOCSettings((Sender, Args) =>
			{
				if (Args.Message.StartsWith(@"Copying ..\ExampleGame\Config\A.ini"))
				{
					File.Move(Source, Source + ".away");
				}
				else if (Args.Message.StartsWith("=> NETWORK WRITE ERROR"))
				{
					File.Move(Source + ".away", Source);
				}
			});
			Settings.DestinationPaths.Add(Dest);
			Assert.True(PC.TargetSync(Settings));
			Assert.Equal(GameFiles, Files(Path.Combine(Dest, "Root")));
		}

		[Fact]
		public void TargetSyncCopiesTheBuildToTheNamedTargetOnce()
		{
			Platform PC = LoadPC();
			string KitA = Path.Combine(Root, "Binaries", "Win32", "Targets", "DevKitA");
			TOCSettings Settings = NewSettings();
			// Target names match without regard to case.
			Settings.TargetsToSync.Add("devkita");

			Assert.True(PC.TargetSync(Settings));
			Assert.Equal(GameFiles, Files(Path.Combine(KitA, "Root")));
			Assert.Equal("bbbb", File.ReadAllText(Path.Combine(KitA, "Root", "ExampleGame", "CookedPC", "Sub", "b.upk")));
			// DevKitB, which wasn't named, stays empty.
			Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(KitA, "..", "DevKitB")));

			Settings = NewSettings();
			Settings.TargetsToSync.Add("DevKitA");
			Assert.True(PC.TargetSync(Settings));
			// A copy to a target is shown as the target name, a colon, then the path on the
			// target.
			Assert.Equal(new[] { @"Copying ..\ExampleGame\PCTOC.txt to DevKitA: Root/ExampleGame\PCTOC.txt" }, Lines("Copying").ToArray());

			// Force with NoSync lists all four files as would-be copies, the unchanged ones too.
			Settings.Force = true;
			Settings.NoSync = true;
			Output.Clear();
			Assert.True(PC.TargetSync(Settings));
			Assert.Empty(Lines("Copying"));
			Assert.Equal(4, Lines("Would copy").Count);
		}

		[Fact]
		public void AnUnknownTargetNameFailsTheSyncAndTheOthersStillSync()
		{
			Platform PC = LoadPC();
			TOCSettings Settings = NewSettings();
			Settings.TargetsToSync.Add("NoSuchKit");
			Settings.TargetsToSync.Add("DevKitB");

			// The unknown name fails the result and is reported in red, but DevKitB still receives
			// the build.
			Assert.False(PC.TargetSync(Settings));
			Assert.Contains(Output, Line => Line.TextColor == Color.Red && Line.Message.Contains("NoSuchKit"));
			Assert.True(File.Exists(Path.Combine(Root, "Binaries", "Win32", "Targets", "DevKitB", "Root", "ExampleGame", "Config", "A.ini")));
		}
	}
}
