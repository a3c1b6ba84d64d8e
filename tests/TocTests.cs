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
			File.Delete(Path.Combine(Game, "PCTOC.txt"));
			TOCSettings Settings = NewSettings();
			Settings.ComputeCRC = true;

			List<TOCInfo> TOC = PC.GenerateTOC(null, Settings, "INT");

			// c.tmp and the French s_FRA.upk are filtered out.
			Assert.Equal(new[] { @"..\ExampleGame\Config\A.ini", @"..\ExampleGame\CookedPC\Sub\b.upk", @"..\ExampleGame\CookedPC\s_INT.upk", @"..\ExampleGame\PCTOC.txt" }, Names(TOC));
			Assert.Equal(MD5("[A]"), TOC.Find(Info => Info.FileName.EndsWith("A.ini")).CRC);
			string[] Lines = File.ReadAllLines(Path.Combine(Game, "PCTOC.txt"));
			Assert.Contains(@"3 0 ..\ExampleGame\Config\A.ini " + MD5("[A]"), Lines);
			Assert.Equal(@"0 0 ..\ExampleGame\PCTOC.txt 0", Lines[Lines.Length - 1]);
		}

		static string MD5(string Text)
		{
			byte[] Hash = System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(Text));
			return BitConverter.ToString(Hash).Replace("-", "").ToLowerInvariant();
		}

		[Fact]
		public void TheLanguageNamesTheTOCAndPicksItsFiles()
		{
			Platform PC = LoadPC();
			List<TOCInfo> TOC = PC.GenerateTOC(null, NewSettings(), "fra");

			Assert.Contains(@"..\ExampleGame\CookedPC\s_FRA.upk", Names(TOC));
			Assert.DoesNotContain(@"..\ExampleGame\CookedPC\s_INT.upk", Names(TOC));
			Assert.Equal(@"..\ExampleGame\PCTOC_FRA.txt", TOC[TOC.Count - 1].FileName);
			Assert.True(File.Exists(Path.Combine(Game, "PCTOC_FRA.txt")));
			Assert.Throws<ArgumentException>(() => PC.GenerateTOC(null, NewSettings(), "EN"));
		}

		[Fact]
		public void ATagSetKeepsOnlyItsGroups()
		{
			Platform PC = LoadPC();
			List<TOCInfo> TOC = PC.GenerateTOC("configonly", NewSettings(), "INT");
			Assert.Equal(new[] { @"..\ExampleGame\Config\A.ini", @"..\ExampleGame\PCTOC.txt" }, Names(TOC));
		}

		[Fact]
		public void GameGroupsExpandVariablesRecurseAndFilterFolders()
		{
			Platform PC = LoadPC();
			TOCSettings Settings = NewSettings();
			Settings.GenericVars["Movies"] = "Movies";
			FileSet Set = new FileSet { Path = @"%GAME%\%MOVIES%\*.bik", bIsRecursive = true };
			Set.FileFilters = new[] { new FileFilter { Name = "Low", bIsForFilename = false, bIsForDirectory = true } };
			Settings.GameOptions.FileGroups = new[]
			{
				new FileGroup { Files = new[] { Set } },
				new FileGroup { Platform = "Xbox360", Files = new[] { new FileSet { Path = @"%GAME%\Movies\Low\*.*" } } },
			};

			List<TOCInfo> TOC = PC.GenerateTOC("ConfigOnly", Settings, "INT");
			Assert.DoesNotContain(@"..\ExampleGame\Movies\intro.bik", Names(TOC));

			TOC = PC.GenerateTOC(null, Settings, "INT");
			Assert.Contains(@"..\ExampleGame\Movies\intro.bik", Names(TOC));
			Assert.DoesNotContain(@"..\ExampleGame\Movies\Low\intro.bik", Names(TOC));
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
			File.WriteAllText(TOCPath, File.ReadAllText(TOCPath).Replace(MD5("bbbb"), "feedface").Replace(MD5("int"), "cafe"));
			File.SetLastWriteTimeUtc(TOCPath, DateTime.UtcNow.AddMinutes(1));
			WriteGameFile("CookedPC/s_INT.upk", "int2");

			List<TOCInfo> TOC = PC.GenerateTOC(null, Settings, "INT");

			Assert.Equal("feedface", TOC.Find(Info => Info.FileName.EndsWith("b.upk")).CRC);
			Assert.Equal(MD5("int2"), TOC.Find(Info => Info.FileName.EndsWith("s_INT.upk")).CRC);
			WriteGameFile("CookedPC/s_INT.upk", "int");
		}
	}
}
