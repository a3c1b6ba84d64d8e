/*
 * Tests how DLLInterface reads the cooker-sync manifest and loads, lists and unloads the platform
 * tools libraries that RootTest lays out under the working folder. Loaded platforms live in static
 * DLLInterface state shared across tests, which run one at a time, and LoadPC rereads the manifest
 * and reloads every platform. Unloading is checked by searching /proc/self/maps, the process's
 * list of mapped files, for a library's name.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ConsoleInterface.Tests
{
	public class PlatformTests : RootTest
	{
		[Fact]
		public void LoadCookerSyncManifestReadsTheShippedFile()
		{
			Assert.True(DLLInterface.LoadCookerSyncManifest());
			Assert.Equal(new[] { "INT", "FRA" }, Array.ConvertAll(DLLInterface.Settings.KnownLanguages, Language => Language.ThreeLetterCode));
			Assert.Equal("ConfigOnly", DLLInterface.Settings.TagSets[0].Name);
			Assert.Equal(@"%GAME%\Config\*.ini", DLLInterface.Settings.FileGroups[0].Files[0].Path);
		}

		[Fact]
		public void LoadPlatformsLoadsTheWindowsToolsForTheThreePCTypes()
		{
			Assert.True(DLLInterface.LoadCookerSyncManifest());
			// The result is the mask of types that loaded: only the three PC types, from
			// Win32\WindowsTools.dll.
			Assert.Equal(PlatformType.PC | PlatformType.PCServer | PlatformType.PCConsole, DLLInterface.LoadPlatforms(PlatformType.All));
			Assert.Equal(3, DLLInterface.NumberOfPlatforms);
			Assert.True(DLLInterface.HasPlatform(PlatformType.PCConsole));
			Assert.False(DLLInterface.HasPlatform(PlatformType.Xbox360));
		}

		[Fact]
		public void TheWaitDialogShowsWhilePlatformsLoadAndClosesByItself()
		{
			bool bShown = false;
			ManualResetEvent Loaded = new ManualResetEvent(false);
			// The watcher polls the open forms every millisecond while LoadPC runs on this thread,
			// because the dialog may be up only briefly.
			Thread Watcher = new Thread(() =>
			{
				while (!Loaded.WaitOne(1))
				{
					// The |= keeps a sighting, so later polls that miss the dialog can't clear it.
					bShown |= HasWaitDialog();
				}
			});
			Watcher.Start();
			LoadPC();
			Loaded.Set();
			Watcher.Join();

			Assert.True(bShown);
			// Once loading returns, the dialog has closed without being told to.
			Assert.False(HasWaitDialog());
		}

		static bool HasWaitDialog()
		{
			// Application.OpenForms may change while another thread enumerates it, and the catch
			// counts that poll as a miss.
			try
			{
				foreach (Form Open in Application.OpenForms)
				{
					if (Open is EnumeratingPlatformsForm && Open.Text.EndsWith(": Please be patient"))
					{
						return true;
					}
				}
			}
			catch (InvalidOperationException)
			{
				// The list changed while it was read.
			}
			return false;
		}

		[Fact]
		public void AMissingToolsDllOrExportClearsItsBitAndFreesTheModule()
		{
			PlatformType Mask = PlatformType.Xbox360 | PlatformType.PS3;
			// No Xbox360 folder exists under the working folder, so that bit is cleared and the
			// rest of the mask comes back.
			Mask = DLLInterface.LoadPlatform(Mask, PlatformType.Xbox360, "Xbox360", "Xbox360");
			Assert.Equal(PlatformType.PS3, Mask);
			// PS3\PS3Tools.dll loads but has no GetConsoleSupport.
			Assert.Equal(PlatformType.None, DLLInterface.LoadPlatform(Mask, PlatformType.PS3, "PS3", "PS3"));
			Assert.False(DLLInterface.HasPlatform(PlatformType.PS3));
			// The library did map, so its name missing from the maps file shows the module was
			// freed again.
			Assert.DoesNotContain("PS3Tools.dll", File.ReadAllText("/proc/self/maps"));
		}

		[Fact]
		public void UnloadPlatformsDestroysEachPlatformAndFreesItsModule()
		{
			PlatformTarget Target = LoadPC().Targets[0];
			Assert.Contains("WindowsTools.dll", File.ReadAllText("/proc/self/maps"));

			DLLInterface.UnloadPlatforms(PlatformType.All);

			Assert.Equal(0, DLLInterface.NumberOfPlatforms);
			// A target held across an unload stops working, and even reading its name throws.
			Assert.Equal("Invalid platform!", Assert.Throws<InvalidOperationException>(() => Target.Name).Message);
			Assert.DoesNotContain("WindowsTools.dll", File.ReadAllText("/proc/self/maps"));
		}

		[Fact]
		public void TargetsAreTheToolsDllsTargetsByName()
		{
			Platform PC = LoadPC();
			Assert.Equal(new[] { "DevKitA", "DevKitB" }, Array.ConvertAll(PC.Targets, Target => Target.Name));
			// The targets were enumerated through the tools library once.
			Assert.Equal(1, PC.TargetEnumerationCount);
		}

		[Fact]
		public void ResolveIPFromHostFileNamesAListedAddressOnly()
		{
			LoadPC();
			Assert.Equal("devkit-five", PlatformTarget.ResolveIPFromHostFile("127.0.0.5"));
			Assert.Equal("127.0.0.6", PlatformTarget.ResolveIPFromHostFile("127.0.0.6"));
			Assert.Equal("devkit-five", PlatformTarget.ResolveIPFromHostFile("devkit-five"));
		}
	}
}
