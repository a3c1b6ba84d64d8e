/*
 * Tests Platform.GenerateTOC for the files it lists for a language and a tag set, the CRCs it
 * gives them and the TOC file it writes into the game folder. Each test reloads PC with LoadPC,
 * and all tests share the game folder and the TOC files written there. Names sorts the listed file
 * names ordinally, so the assertions don't depend on listing order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ConsoleInterface.Tests
{
	public class TocTests : RootTest
	{
		static string[] Names(List<TOCInfo> TOC)
		{
			string[] Result = TOC.ConvertAll(Info => Info.FileName).ToArray();
			Array.Sort(Result, StringComparer.Ordinal);
			return Result;
		}

		[Fact]
		public void GenerateTOCListsTheGamesFilesAndWritesTheTOC()
		{
			Platform PC = LoadPC();
			// Deleting the TOC first shows that it is written anew and then lists itself.
			File.Delete(Path.Combine(Game, "PCTOC.txt"));
			TOCSettings Settings = NewSettings();
			Settings.ComputeCRC = true;

			// A null tag set keeps every group.
			List<TOCInfo> TOC = PC.GenerateTOC(null, Settings, "INT");

			// c.tmp and the French s_FRA.upk are filtered out.
			Assert.Equal(new[] { @"..\ExampleGame\Config\A.ini", @"..\ExampleGame\CookedPC\Sub\b.upk", @"..\ExampleGame\CookedPC\s_INT.upk", @"..\ExampleGame\PCTOC.txt" }, Names(TOC));
			// With ComputeCRC on, a file's CRC is the lowercase hex MD5 of its bytes.
			Assert.Equal(MD5("[A]"), TOC.Find(Info => Info.FileName.EndsWith("A.ini")).CRC);
			string[] Lines = File.ReadAllLines(Path.Combine(Game, "PCTOC.txt"));
			// A.ini is 3 bytes long, so its line starts with 3 and ends with its MD5.
			Assert.Contains(@"3 0 ..\ExampleGame\Config\A.ini " + MD5("[A]"), Lines);
			// The TOC is listed last, with size 0 and CRC 0.
			Assert.Equal(@"0 0 ..\ExampleGame\PCTOC.txt 0", Lines[Lines.Length - 1]);

			// Names are upper-cased for a case-sensitive target, and the TOC file there still gets no CRC.
			string UpperGame = Path.Combine(Root, "EXAMPLEGAME");
			// On a case-sensitive target the game folder name is upper-cased, so EXAMPLEGAME must
			// exist, and its stale PCTOC.TXT still gets CRC 0 rather than a hash of "stale".
			Directory.CreateDirectory(UpperGame);
			File.WriteAllText(Path.Combine(UpperGame, "PCTOC.TXT"), "stale");
			Settings.bCaseSensitiveFileSystem = true;
			TOC = PC.GenerateTOC(null, Settings, "INT");
			Directory.Delete(UpperGame, true);
			Assert.Equal("0", TOC.Find(Info => Info.FileName == @"..\EXAMPLEGAME\PCTOC.TXT").CRC);
		}

		static string MD5(string Text)
		{
			byte[] Hash = System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(Text));
			// This is lowercase hex without dashes, matching what the TOC holds.
			return BitConverter.ToString(Hash).Replace("-", "").ToLowerInvariant();
		}

		[Fact]
		public void TheLanguageNamesTheTOCAndPicksItsFiles()
		{
			Platform PC = LoadPC();
			// The language code matches without regard to case, and "fra" picks s_FRA.upk and
			// names the TOC PCTOC_FRA.txt.
			List<TOCInfo> TOC = PC.GenerateTOC(null, NewSettings(), "fra");

			Assert.Contains(@"..\ExampleGame\CookedPC\s_FRA.upk", Names(TOC));
			Assert.DoesNotContain(@"..\ExampleGame\CookedPC\s_INT.upk", Names(TOC));
			Assert.Equal(@"..\ExampleGame\PCTOC_FRA.txt", TOC[TOC.Count - 1].FileName);
			Assert.True(File.Exists(Path.Combine(Game, "PCTOC_FRA.txt")));
			// "EN" is not among the known languages, INT and FRA, so the call throws.
			Assert.Throws<ArgumentException>(() => PC.GenerateTOC(null, NewSettings(), "EN"));
		}

		[Fact]
		public void ATagSetKeepsOnlyItsGroups()
		{
			Platform PC = LoadPC();
			// Tag set names match without regard to case, and ConfigOnly keeps the config files
			// and the TOC itself.
			List<TOCInfo> TOC = PC.GenerateTOC("configonly", NewSettings(), "INT");
			Assert.Equal(new[] { @"..\ExampleGame\Config\A.ini", @"..\ExampleGame\PCTOC.txt" }, Names(TOC));
		}

		[Fact]
		public void GameGroupsExpandVariablesRecurseAndFilterFolders()
		{
			Platform PC = LoadPC();
			TOCSettings Settings = NewSettings();
			// %MOVIES% finds the variable stored as Movies, so variable names match without regard
			// to case.
			Settings.GenericVars["Movies"] = "Movies";
			FileSet Set = new FileSet { Path = @"%GAME%\%MOVIES%\*.bik", bIsRecursive = true };
			// A filter with no leading '*' matches only at the start of the name.
			Set.FileFilters = new[]
			{
				new FileFilter { Name = "Low", bIsForFilename = false, bIsForDirectory = true },
				new FileFilter { Name = "Lo*", bIsForFilename = false, bIsForDirectory = true },
				new FileFilter { Name = "ma*", bIsForFilename = true, bIsForDirectory = false },
			};
			// "Slow" starts with neither "Low" nor "Lo", and "drama.bik" doesn't start with "ma",
			// so both files stay.
			WriteGameFile("Movies/Slow/s.bik", "slow");
			WriteGameFile("Movies/drama.bik", "drama");
			// The Xbox360 group doesn't apply on PC, so it doesn't bring Low\intro.bik back.
			Settings.GameOptions.FileGroups = new[]
			{
				new FileGroup { Files = new[] { Set } },
				new FileGroup { Platform = "Xbox360", Files = new[] { new FileSet { Path = @"%GAME%\Movies\Low\*.*" } } },
			};

			// Under the ConfigOnly tag set the game's movie group is left out.
			List<TOCInfo> TOC = PC.GenerateTOC("ConfigOnly", Settings, "INT");
			Assert.DoesNotContain(@"..\ExampleGame\Movies\intro.bik", Names(TOC));

			TOC = PC.GenerateTOC(null, Settings, "INT");
			Assert.Contains(@"..\ExampleGame\Movies\intro.bik", Names(TOC));
			// The Low folder is dropped by both the "Low" and the "Lo*" directory filters.
			Assert.DoesNotContain(@"..\ExampleGame\Movies\Low\intro.bik", Names(TOC));
			Assert.Contains(@"..\ExampleGame\Movies\Slow\s.bik", Names(TOC));
			Assert.Contains(@"..\ExampleGame\Movies\drama.bik", Names(TOC));
		}

		[Fact]
		public void MergeKeepsTheCRCOfAnUnchangedFileOnly()
		{
			Platform PC = LoadPC();
			TOCSettings Settings = NewSettings();
			Settings.ComputeCRC = true;
			Settings.MergeExistingCRC = true;
			PC.GenerateTOC(null, Settings, "INT");
			string TOCPath = Path.Combine(Game, "PCTOC.txt");
			// The TOC's CRCs for b.upk and s_INT.upk are altered and the TOC is dated a minute
			// ahead, newer than b.upk, and s_INT.upk then changes.
			File.WriteAllText(TOCPath, File.ReadAllText(TOCPath).Replace(MD5("bbbb"), "feedface").Replace(MD5("int"), "cafe"));
			File.SetLastWriteTimeUtc(TOCPath, DateTime.UtcNow.AddMinutes(1));
			WriteGameFile("CookedPC/s_INT.upk", "int2");

			// The unchanged b.upk keeps the altered CRC, which shows it was merged and not
			// recomputed, while the changed s_INT.upk gets a fresh MD5.
			List<TOCInfo> TOC = PC.GenerateTOC(null, Settings, "INT");

			Assert.Equal("feedface", TOC.Find(Info => Info.FileName.EndsWith("b.upk")).CRC);
			Assert.Equal(MD5("int2"), TOC.Find(Info => Info.FileName.EndsWith("s_INT.upk")).CRC);
			// s_INT.upk is put back for the other tests.
			WriteGameFile("CookedPC/s_INT.upk", "int");
		}
	}
}
