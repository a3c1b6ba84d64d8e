/*
 * Builds a table of contents (TOC) of game files for one platform and then copies or syncs those
 * files to their destinations. Files come from file groups in the shared settings and the game
 * settings, and are filtered by platform, language, game and texture extension. An earlier TOC on
 * disk can supply CRCs, missing ones are filled with MD5 hex strings, and the result is written as
 * space-separated text lines. TargetSync is the main entry point: it builds one TOC per configured
 * language and hands the whole list to device targets, to folder copies (PcSync), and to zip and
 * ISO delegates supplied by the caller. The native FConsoleSupport pointer backs target
 * enumeration; this object destroys it on dispose, after which ConsoleSupport throws.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
namespace ConsoleInterface
{
    public partial class Platform : IDisposable
    {
        /// <summary>
        /// Suffix of a sidecar file read by TocAddFile, whose first line holds the uncompressed
        /// size. For example, "A.pak" is looked up as "A.pak.uncompressed_size".
        /// </summary>
        private const string MANIFEST_EXTENSION = ".uncompressed_size";

        /// <summary>
        /// Native pointer that this object owns. The constructor rejects null, and
        /// ReleaseNativeResources calls Destroy and then nulls it, so any later use through
        /// ConsoleSupport throws.
        /// </summary>
        private unsafe FConsoleSupport* mConsoleSupport;

        /// <summary>
        /// Targets keyed by their Name. The dictionary uses its default case-sensitive comparer,
        /// while the private TargetSync finds targets case-insensitively by scanning Values.
        /// </summary>
        private Dictionary<string, PlatformTarget> mTargets;

        private SharedSettings mSharedSettings;

        private PlatformType mType;

        /// <summary>
        /// Raised by one on every call to EnumerateAvailableTargets, whether or not that call found
        /// new targets.
        /// </summary>
        private int mTargetEnumerationCount;

        /// <summary>
        /// Filter tokens set by the static constructor. The index of a token is the case number in
        /// the expansion switch of TocIncludeFiles, so their order must not change. None of the
        /// tokens occurs inside another, so each token in a filter is counted once.
        /// </summary>
        private static string[] ValidExpansions;

        public PlatformTarget[] Targets
        {
            get
            {
                // Returns a fresh copy, so callers can change the array without touching mTargets.
                // The order is whatever Values yields.
                PlatformTarget[] array = new PlatformTarget[mTargets.Values.Count];
                this.mTargets.Values.CopyTo(array, 0);
                return array;
            }
        }

        public string Name
        {
            get
            {
                // The enum name also serves as the TOC file prefix and as the value of %PLATFORM%,
                // and IsMatchingPlatform compares it in lower case.
                return this.mType.ToString();
            }
        }

        public PlatformType Type
        {
            get
            {
                return this.mType;
            }
        }

        public int TargetEnumerationCount
        {
            get
            {
                return this.mTargetEnumerationCount;
            }
        }

        internal unsafe FConsoleSupport* ConsoleSupport
        {
            get
            {
                FConsoleSupport* result = this.mConsoleSupport;
                // The pointer is null only after ReleaseNativeResources. Every native call made
                // through this property then fails with InvalidOperationException instead of
                // dereferencing null.
                if (result == null)
                {
                    throw new InvalidOperationException("Invalid platform!");
                }
                return result;
            }
        }

        internal unsafe IntPtr Module
        {
            get
            {
                // Goes through ConsoleSupport, so it throws once the platform has been disposed.
                return this.ConsoleSupport->GetModule();
            }
        }

        /// <summary>
        /// Support must be non-null, and this Platform destroys it on dispose. Shared is not
        /// checked here, but TocBuild, GenerateTOC and ProcessFileGroups dereference it, so it must
        /// be set before any TOC is built.
        /// </summary>
        internal unsafe Platform(PlatformType PlatType, FConsoleSupport* Support, SharedSettings Shared)
        {
            this.mTargetEnumerationCount = 0;
            if (Support == null)
            {
                throw new ArgumentNullException("Support");
            }
            this.mSharedSettings = Shared;
            this.mType = PlatType;
            this.mConsoleSupport = Support;
            this.mTargets = new Dictionary<string, PlatformTarget>();
        }

        private void GetPathAndPattern(string FullName, ref string Path, ref string Pattern)
        {
            int separatorIndex = FullName.LastIndexOfAny(new char[]
            {
                '/',
                '\\'
            });
            if (separatorIndex == -1)
            {
                Pattern = FullName;
                return;
            }
            // Moves past the separator so that Path ends with it and Pattern starts after it.
            separatorIndex++;
            Path = FullName.Substring(0, separatorIndex);
            Pattern = FullName.Substring(separatorIndex);
        }

        /// <summary>
        /// Adds the files of each group for this platform, and with SyncTags only the groups
        /// tagged with one of them.
        /// </summary>
        private void ProcessFileGroups(List<TOCInfo> TOC, FileGroup[] FileGroups, TOCSettings BuildSettings, Tag[] SyncTags, List<string> NotPlatforms, List<string> NotLanguages, List<string> NotGames, List<string> NotTextureExtensions, string Language, string[] TexExtensions)
        {
            foreach (var group in FileGroups)
            {
                // A null SyncTags lets every group through. Otherwise a group passes when any tag
                // name equals group.Tag, ignoring case, and a group with no matching tag is
                // skipped entirely.
                var bTagged = SyncTags == null;
                if (SyncTags != null)
                {
                    foreach (var tag in SyncTags)
                    {
                        bTagged |= string.Equals(tag.Name, group.Tag, StringComparison.OrdinalIgnoreCase);
                    }
                }
                // A tagged group must also pass IsMatchingPlatform, so a group tagged for sync but
                // limited to another platform adds nothing.
                if (bTagged && this.IsMatchingPlatform(group))
                {
                    foreach (var fileSet in group.Files)
                    {
                        // Starts empty, so a file set path without a folder resolves against the
                        // root folder chosen in TocIncludeFiles.
                        var path = "";
                        string pattern = null;
                        this.GetPathAndPattern(fileSet.Path, ref path, ref pattern);
                        this.TocIncludeFiles(TOC, BuildSettings, path, pattern, fileSet, group, NotPlatforms, NotLanguages, NotGames, NotTextureExtensions, Language, TexExtensions);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the names to exclude for other platforms, languages, texture extensions and
        /// games, which the %NOT...% filter tokens expand into. It then adds files from the shared
        /// groups, then from the game groups, and finally an entry for the TOC file itself. Because
        /// TocAddFile skips duplicates, the first group to add a file keeps its entry.
        /// </summary>
        private List<TOCInfo> TocBuild(string TOCName, TOCSettings BuildSettings, Tag[] SyncTags, string Language)
        {
            if (BuildSettings == null)
            {
                throw new ArgumentNullException("BuildSettings");
            }
            BuildSettings.WriteLine(Color.Black, "Generating {0}...", TOCName);
            List<TOCInfo> toc = new List<TOCInfo>();
            List<string> notPlatforms = new List<string>();
            List<string> notLanguages = new List<string>();
            List<string> notTextureExtensions = new List<string>();
            List<string> notGames = new List<string>();
            string currentTargetPlatform = this.mType.ToString();
            // The start time in milliseconds, used for the elapsed time logged at the end.
            int tickCount = Environment.TickCount;
            string[] texExtensions = BuildSettings.TextureExtensions;
            if (texExtensions == null)
            {
                // A single "" placeholder stands for "no texture extensions". Case 7 in
                // TocIncludeFiles checks TexExtensions[0] != "" to choose between the suffixed and
                // the plain filter form.
                texExtensions = new string[]
                {
                    ""
                };
            }
            PlatformDescription[] knownPlatforms = this.mSharedSettings.KnownPlatforms;
            for (int i = 0; i < knownPlatforms.Length; i++)
            {
                PlatformDescription platformDescription = knownPlatforms[i];
                // Every known platform except the current one, ignoring case. With known platforms
                // A, B and C while building for B, notPlatforms becomes [A, C].
                if (!platformDescription.Name.Equals(currentTargetPlatform, StringComparison.OrdinalIgnoreCase))
                {
                    notPlatforms.Add(platformDescription.Name);
                }
            }
            LanguageDescription[] knownLanguages = this.mSharedSettings.KnownLanguages;
            for (int i = 0; i < knownLanguages.Length; i++)
            {
                LanguageDescription languageDescription = knownLanguages[i];
                // Languages are compared by three-letter code. Building "INT" while DEU and FRA
                // are also known gives notLanguages [DEU, FRA].
                if (!languageDescription.ThreeLetterCode.Equals(Language, StringComparison.OrdinalIgnoreCase))
                {
                    notLanguages.Add(languageDescription.ThreeLetterCode);
                }
            }
            TextureExtensionDescription[] knownTextureExtensions = this.mSharedSettings.KnownTextureExtensions;
            for (int i = 0; i < knownTextureExtensions.Length; i++)
            {
                TextureExtensionDescription textureExtensionDescription = knownTextureExtensions[i];
                bool bFound = false;
                for (int j = 0; j < texExtensions.Length; j++)
                {
                    string extension = texExtensions[j];
                    // An extension is excluded only when it matches none of the configured
                    // extensions. With the "" placeholder, every known extension is excluded
                    // unless one is named "".
                    if (textureExtensionDescription.Name.Equals(extension, StringComparison.OrdinalIgnoreCase))
                    {
                        bFound = true;
                    }
                }
                if (!bFound)
                {
                    notTextureExtensions.Add(textureExtensionDescription.Name);
                }
            }

            foreach (string game in UnrealControls.GameLocator.LocateGames())
            {
                // Each located name is compared with "Game" appended against GameName. With
                // GameName "FooGame" and located names "Foo" and "Bar", notGames becomes ["Bar"].
                // %NOTGAME% later adds "Game" back, while %NOTROOTGAME% uses "Bar" as it is.
                if (string.Compare(string.Format("{0}Game", game), BuildSettings.GameName, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    notGames.Add(game);
                }
            }

            // Shared groups are processed before game groups, so a file listed in both keeps the
            // shared group's entry and its bIsForSync setting.
            FileGroup[] fileGroups = this.mSharedSettings.FileGroups;
            if (fileGroups != null)
            {
                this.ProcessFileGroups(toc, fileGroups, BuildSettings, SyncTags, notPlatforms, notLanguages, notGames, notTextureExtensions, Language, texExtensions);
            }
            GameSettings gameOptions = BuildSettings.GameOptions;
            if (gameOptions != null)
            {
                FileGroup[] gameFileGroups = gameOptions.FileGroups;
                if (gameFileGroups != null)
                {
                    this.ProcessFileGroups(toc, gameFileGroups, BuildSettings, SyncTags, notPlatforms, notLanguages, notGames, notTextureExtensions, Language, texExtensions);
                }
            }

            // The TOC lives in "<parent of current directory>\<GameName>\". ProjectRoot uses
            // backslashes so that TocAddFile can strip it from the backslashed full name.
            var GameData = string.Format(@"{0}\", BuildSettings.GameName);
            var ProjectRoot = Path.GetFullPath("..").Replace('/', '\\');
            var GameFull = Path.Combine(ProjectRoot, GameData);

            try
            {
                // An empty TOCName adds no self-entry. The self-entry has a null group, which
                // TocAddFile treats as a sync entry when deciding whether to upper-case the name.
                if (TOCName.Length > 0)
                {
                    var TOCFullPath = Path.Combine(GameFull, TOCName);
                    this.TocAddFile(toc, BuildSettings, new FileInfo(TOCFullPath), ProjectRoot, null);
                }
            }
            catch (Exception ex)
            {
                // Errors here, such as a malformed manifest number, are only printed, so the file
                // entries already collected are still returned.
                var error = ex.ToString();
                Debug.WriteLine(error);
                Console.WriteLine(error);
            }

            // TickCount is in milliseconds. A difference of 2500 prints as "2.5" seconds.
            float seconds = (Environment.TickCount - tickCount) / 1000f;
            BuildSettings.WriteLine(Color.Black, "Generating {0} took {1} seconds.", TOCName, seconds.ToString());
            return toc;
        }

        /// <summary>
        /// Builds the TOC name by removing RootFolder from the backslashed full name and prefixing
        /// "..". With RootFolder "C:\Proj" and the file "C:\Proj\FooGame\Config\A.ini", the name is
        /// "..\FooGame\Config\A.ini". RootFolder must be non-null.
        /// </summary>
        private void TocAddFile(List<TOCInfo> TOC, TOCSettings BuildSettings, FileInfo SrcFile, string RootFolder, FileGroup Group)
        {
            if (RootFolder == null)
            {
                throw new ArgumentNullException("RootFolder");
            }
            string filename = SrcFile.FullName.Replace('/', '\\');
            string tocFileName = ".." + filename.Replace(RootFolder, "");
            // The duplicate check is a case-insensitive linear scan over everything added so far.
            // The first entry wins and the later one is only logged.
            foreach (TOCInfo current in TOC)
            {
                if (string.Compare(current.FileName, tocFileName, true) == 0)
                {

                    BuildSettings.WriteLine(Color.Orange, "WARNING: Attempted to add duplicate file to TOC '" + tocFileName + "'");

                    return;
                }
            }
            // Stays 0 when there is no manifest. A first line that is not an integer makes
            // int.Parse throw to the caller.
            var uncompressedSize = 0;
            var manifestFilename = filename + MANIFEST_EXTENSION;
            if (File.Exists(manifestFilename))
            {
                var reader = File.OpenText(manifestFilename);
                uncompressedSize = int.Parse(reader.ReadLine());
                reader.Close();
            }
            // Names are upper-cased for case-sensitive file systems only for sync entries or
            // entries without a group. This happens after the duplicate check, which ignores case
            // anyway.
            if (BuildSettings.bCaseSensitiveFileSystem && ((Group != null) ? Group.bIsForSync : true))
            {
                tocFileName = tocFileName.ToUpper();
            }
            // A missing file, such as a TOC not yet written on a first run, is still listed with
            // the current time and size 0.
            if (SrcFile.Exists)
            {
                // CRC "0" means "not computed yet". TocMerge or TocGenerateCRC may fill it in
                // later.
                TOC.Add(new TOCInfo(tocFileName, "0", SrcFile.LastWriteTimeUtc, (int)SrcFile.Length, uncompressedSize, Group));
            }
            else
            {
                TOC.Add(new TOCInfo(tocFileName, "0", DateTime.UtcNow, 0, uncompressedSize, Group));
            }
        }

        /// <summary>
        /// Resolves the file set's folder and pattern and expands each filter into concrete
        /// file-name or directory filters. It then lists the matching files and adds every file
        /// that no filter matches. A missing folder adds nothing and is not reported.
        /// </summary>
        private void TocIncludeFiles(List<TOCInfo> TOC, TOCSettings BuildSettings, string SourceFolder, string SourcePattern, FileSet CurSet, FileGroup Group, List<string> NotPlatforms, List<string> NotLanguages, List<string> NotGames, List<string> NotTextureExtensions, string Language, string[] TexExtensions)
        {
            string rootFolder;
            // Replaces %GAME%, %PLATFORM%, %LANGUAGE% and generic variables in both the folder and
            // the pattern before they are used as paths.
            FixString(ref SourceFolder, BuildSettings, Language);
            FixString(ref SourcePattern, BuildSettings, Language);
            if (BuildSettings.bInvertedCopy)
            {
                // In inverted copy mode, files are gathered from the first destination path plus
                // TargetBaseDirectory, so DestinationPaths must have at least one entry. The TOC
                // names then become relative to that root.
                rootFolder = Path.Combine(BuildSettings.DestinationPaths[0], BuildSettings.TargetBaseDirectory);
                SourceFolder = Path.Combine(rootFolder, SourceFolder);
            }
            else
            {
                // Normal mode gathers from the parent of the current directory, the same root
                // TocBuild uses for the TOC file.
                rootFolder = Path.GetFullPath("..");
                SourceFolder = Path.Combine(rootFolder, SourceFolder);
            }
            rootFolder = rootFolder.Replace('/', '\\');
            SourceFolder = SourceFolder.Replace('/', '\\');
            try
            {
                DirectoryInfo sourceDirectory = new DirectoryInfo(SourceFolder);
                if (!sourceDirectory.Exists)
                {
                    return;
                }
                // The pattern uses Directory.GetFiles wildcard rules, and bIsRecursive chooses
                // whether subfolders are searched as well.
                FileInfo[] files = sourceDirectory.GetFiles(SourcePattern, CurSet.bIsRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                List<string> fileNameFilters = null;
                List<string> directoryFilters = null;
                FileFilter[] fileFilters = CurSet.FileFilters;
                if (fileFilters != null)
                {
                    for (var i = 0; i < fileFilters.Length; i++)
                    {
                        FileFilter filter = fileFilters[i];
                        // Pass 0 fills the file-name filters and pass 1 the directory filters. A
                        // filter with bIsForFilename goes only into pass 0 and one with
                        // bIsForDirectory only into pass 1. A filter with neither flag goes into
                        // both lists, and one with both flags set is skipped in both passes.
                        for (var pass = 0; pass < 2; pass++)
                        {
                            if ((filter.bIsForFilename && pass != 0) || (filter.bIsForDirectory && pass != 1))
                            {
                                continue;
                            }
                            List<string> filterList = null;
                            if (pass == 0)
                            {
                                // The lists are created only when needed, and a null list later
                                // means "no filter of this kind".
                                if (fileNameFilters == null)
                                {
                                    fileNameFilters = new List<string>();
                                }
                                filterList = fileNameFilters;
                            }
                            else
                            {
                                if (directoryFilters == null)
                                {
                                    directoryFilters = new List<string>();
                                }
                                filterList = directoryFilters;
                            }
                            // Finds which token the filter contains. If a second token is found,
                            // expansionIndex becomes -1. For example, "%GAME%_%LANGUAGE%" matches
                            // indexes 0 and 3, so it is rejected.
                            int expansionIndex = 0;
                            bool bHasExpansion = false;
                            for (int k = 0; k < ValidExpansions.Length; k++)
                            {
                                if (filter.Name.Contains(ValidExpansions[k]))
                                {
                                    if (bHasExpansion)
                                    {
                                        expansionIndex = -1;
                                    }
                                    else
                                    {
                                        expansionIndex = k;
                                        bHasExpansion = true;
                                    }
                                }
                            }
                            // A rejected filter is logged and dropped, so it excludes nothing.
                            if (expansionIndex < 0)
                            {
                                var errorMessage = string.Format("Only one %var% is currently allowed in FileFilters in [{0}]", filter.Name);
                                Debug.WriteLine(errorMessage);
                                Console.WriteLine(errorMessage);
                            }
                            else if (!bHasExpansion)
                            {
                                // A filter without tokens is used as written.
                                filterList.Add(filter.Name);
                            }
                            else
                            {
                                string filterFormat;
                                switch (expansionIndex)
                                {
                                    case 0:
                                        // Replaces the token with the full GameName. "%GAME%*"
                                        // with GameName "FooGame" becomes "FooGame*".
                                        filterFormat = filter.Name.Replace("%GAME%", "{0}");
                                        filterList.Add(string.Format(filterFormat, BuildSettings.GameName));
                                        break;

                                    case 1:
                                        // Adds one filter per excluded game and appends "Game".
                                        // With notGames ["Bar"], "%NOTGAME%" becomes "BarGame".
                                        filterFormat = filter.Name.Replace("%NOTGAME%", "{0}Game");
                                        foreach (string game in NotGames)
                                        {
                                            filterList.Add(string.Format(filterFormat, game));
                                        }
                                        break;

                                    case 2:
                                        // Like %NOTGAME% but without the "Game" suffix, so
                                        // "%NOTGAME%" would give "BarGame" and "%NOTROOTGAME%"
                                        // gives "Bar".
                                        filterFormat = filter.Name.Replace("%NOTROOTGAME%", "{0}");
                                        foreach (string game in NotGames)
                                        {
                                            filterList.Add(string.Format(filterFormat, game));
                                        }
                                        break;

                                    case 3:
                                        // Uses the upper-cased language code passed in by
                                        // GenerateTOC.
                                        filterFormat = filter.Name.Replace("%LANGUAGE%", "{0}");
                                        filterList.Add(string.Format(filterFormat, Language));
                                        break;

                                    case 4:
                                        // Adds one filter per excluded language.
                                        // "*_%NOTLANGUAGE%.*" with notLanguages [DEU, FRA] gives
                                        // "*_DEU.*" and "*_FRA.*".
                                        filterFormat = filter.Name.Replace("%NOTLANGUAGE%", "{0}");
                                        foreach (string notLanguage in NotLanguages)
                                        {
                                            filterList.Add(string.Format(filterFormat, notLanguage));
                                        }
                                        break;

                                    case 5:
                                        // Uses the platform enum name exactly as written, without
                                        // changing its case.
                                        filterFormat = filter.Name.Replace("%PLATFORM%", "{0}");
                                        filterList.Add(string.Format(filterFormat, this.mType.ToString()));
                                        break;

                                    case 6:
                                        // Adds one filter per other known platform, so a file
                                        // tagged with any other platform's name can be excluded.
                                        filterFormat = filter.Name.Replace("%NOTPLATFORM%", "{0}");
                                        foreach (string notPlatform in NotPlatforms)
                                        {
                                            filterList.Add(string.Format(filterFormat, notPlatform));
                                        }
                                        break;

                                    case 7:
                                        // Each configured extension is added with an underscore
                                        // before it. "Tex%TEXEXTENSION%" with extensions [X, Y]
                                        // gives "Tex_X" and "Tex_Y". With only the "" placeholder,
                                        // the token is simply removed, giving "Tex".
                                        if (TexExtensions != null && TexExtensions[0] != "")
                                        {
                                            filterFormat = filter.Name.Replace("%TEXEXTENSION%", "_{0}");
                                            for (int j = 0; j < TexExtensions.Length; j++)
                                            {
                                                filterList.Add(string.Format(filterFormat, TexExtensions[j]));
                                            }
                                        }
                                        else
                                        {
                                            filterList.Add(filter.Name.Replace("%TEXEXTENSION%", ""));
                                        }
                                        break;

                                    case 8:
                                        // Unlike case 7, no underscore is inserted, so the filter
                                        // text must supply any separator itself.
                                        filterFormat = filter.Name.Replace("%NOTTEXEXTENSION%", "{0}");
                                        foreach (string notTextureExtension in NotTextureExtensions)
                                        {
                                            filterList.Add(string.Format(filterFormat, notTextureExtension));
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }

                // A file is left out as soon as any file-name filter or any directory filter
                // matches it. Both kinds are checked only when their list exists.
                for (int j = 0; j < files.Length; j++)
                {
                    FileInfo info = files[j];
                    var bFiltered = false;
                    if (fileNameFilters != null)
                    {
                        foreach (string fileNameFilter in fileNameFilters)
                        {
                            // File-name filters see only the name, such as "A.tmp", and never the
                            // folders.
                            if (this.FilterFileName(info.Name, fileNameFilter))
                            {
                                bFiltered = true;
                                break;
                            }
                        }
                    }
                    if (directoryFilters != null)
                    {
                        foreach (string directoryFilter in directoryFilters)
                        {
                            // Directory filters test each folder segment of the full path, but
                            // never the file name itself.
                            if (this.FilterDirectory(info.FullName, directoryFilter))
                            {
                                bFiltered = true;
                                break;
                            }
                        }
                    }

                    if (!bFiltered)
                    {
                        // The name is made relative to rootFolder, so in inverted mode the entries
                        // point below the destination root.
                        this.TocAddFile(TOC, BuildSettings, info, rootFolder, Group);
                        if (BuildSettings.VerboseOutput)
                        {
                            BuildSettings.WriteLine(Color.Green, "    Added:     " + info.ToString());
                        }
                    }
                    else if (BuildSettings.VerboseOutput)
                    {
                        BuildSettings.WriteLine(Color.Red, "    Filtered: " + info.ToString());
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        /// <summary>
        /// Group.Platform has the form "first!excluded1!excluded2" and is compared in lower case. A
        /// null value matches every platform. Only the first entry includes, and the group matches
        /// when that entry equals this platform and no later entry does. For platform "pc": "pc"
        /// gives true, "pc!pc" gives false, and "!pc" gives false because the first entry is empty.
        /// </summary>
        private bool IsMatchingPlatform(FileGroup Group)
        {
            if (Group.Platform == null)
            {
                return true;
            }

            string[] platformsToCheck = Group.Platform.ToLower().Split('!');
            if (platformsToCheck.Length == 0)
            {
                return false;
            }
            // Any platform other than the first entry fails right away, so a list of several
            // platforms still matches only the first one.
            if (this.mType.ToString().ToLower() == platformsToCheck[0])
            {
                if (1 < platformsToCheck.Length)
                {
                    for (int i = 1; i < platformsToCheck.Length; i++)
                    {
                        if (this.mType.ToString().ToLower() == platformsToCheck[i])
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Leaves null untouched. The built-in tokens are replaced first, then every generic
        /// variable, with its key upper-cased and wrapped in '%'. For example, {"Branch": "Main"}
        /// turns "%BRANCH%" into "Main". Replace is case-sensitive, so "%branch%" stays as it is.
        /// </summary>
        private void FixString(ref string Str, TOCSettings BuildSettings, string Language)
        {
            if (Str != null)
            {
                Str = Str.Replace("%GAME%", BuildSettings.GameName);
                Str = Str.Replace("%PLATFORM%", this.mType.ToString());
                Str = Str.Replace("%LANGUAGE%", Language);
                var genericVars = BuildSettings.GenericVars;
                if (genericVars != null)
                {
                    foreach (KeyValuePair<string, string> current in genericVars)
                    {
                        var variable = string.Format("%{0}%", current.Key.ToUpper());
                        Str = Str.Replace(variable, current.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the CRC from the old TOC onto a new entry that has the same name, ignoring case.
        /// This happens only when the file was not written after the old TOC and both Size and
        /// CompressedSize still match. Entries that do not qualify keep "0", so TocGenerateCRC
        /// hashes only new or changed files.
        /// </summary>
        private void TocMerge(List<TOCInfo> CurrentTOC, List<TOCInfo> OldTOC, DateTime TocLastWriteTime)
        {
            foreach (var current in CurrentTOC)
            {
                var fileName = current.FileName;
                TOCInfo other = null;
                foreach (TOCInfo info in OldTOC)
                {
                    if (info.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        other = info;
                        break;
                    }
                }
                // For example, with the old TOC written at 10:00, a file last written at 09:00
                // with equal sizes reuses the CRC. A file written at 11:00 keeps "0" and is hashed
                // again.
                if ((other != null) && ((DateTime.Compare(TocLastWriteTime, current.LastWriteTime) >= 0) && ((other.Size == current.Size) && (other.CompressedSize == current.CompressedSize))))
                {
                    current.CRC = other.CRC;
                }
            }
        }

        /// <summary>
        /// Each non-empty line reads as "size compressedSize name [crc]". Runs of spaces are
        /// collapsed, lines with fewer than three fields are skipped, and a missing CRC becomes
        /// "0". Any exception, such as a missing file or a bad number, discards the whole result
        /// and returns an empty list, so a TOC is never half read.
        /// </summary>
        private List<TOCInfo> TocRead(string TOCPath)
        {
            string crc;
            List<TOCInfo> list = new List<TOCInfo>();
            try
            {
                string[] lines = File.ReadAllLines(TOCPath);
                for (var i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (line.Length != 0)
                    {
                        string[] fields = line.Split(new char[]
                        {
                            ' '
                        }, StringSplitOptions.RemoveEmptyEntries);
                        if (fields.Length >= 3)
                        {
                            int size = int.Parse(fields[0]);
                            int compressedSize = int.Parse(fields[1]);
                            var fileName = fields[2];
                            if (fields.Length > 3)
                            {
                                crc = fields[3];
                            }
                            else
                            {
                                crc = "0";
                            }
                            // Write times are not stored in the file, so they come back as
                            // default. TocMerge uses the TOC file's own write time instead.
                            list.Add(new TOCInfo(fileName, crc, default(DateTime), size, compressedSize, null));
                        }
                    }
                }
                return list;
            }
            catch (Exception)
            {
                return new List<TOCInfo>();
            }
        }

        /// <summary>
        /// Hashes only entries that are listed in the TOC and still have CRC "0", which keeps the
        /// CRCs reused by TocMerge. The TOC file's own entry is set to "0" and is never hashed.
        /// </summary>
        private void TocGenerateCRC(List<TOCInfo> TOC, string TOCFilename, TOCSettings BuildSettings)
        {
            BuildSettings.WriteLine(Color.Green, "[GENERATING CRC STARTED]");
            DateTime startTime = DateTime.UtcNow;
            foreach (var current in TOC)
            {
                if (current.bIsForTOC && current.CRC.Equals("0"))
                {
                    var fileName = current.FileName;
                    if (BuildSettings.bInvertedCopy)
                    {
                        // In inverted mode, Substring(3) removes the leading "..\" and the rest is
                        // resolved below the first destination path plus TargetBaseDirectory.
                        // Otherwise the "..\" name resolves against the current directory, the
                        // same root the files were gathered from.
                        fileName = Path.Combine(Path.Combine(BuildSettings.DestinationPaths[0], BuildSettings.TargetBaseDirectory), fileName.Substring(3));
                    }
                    var info = new FileInfo(fileName);
                    if (info.Name.Equals(TOCFilename, StringComparison.OrdinalIgnoreCase))
                    {
                        current.CRC = "0";
                    }
                    else
                    {
                        BuildSettings.WriteLine(Color.Black, fileName);
                        if (info.Exists)
                        {
                            // A file that exists gets an MD5 hex string. A missing file stays "0",
                            // which PcCopyFile later reads as "no CRC available".
                            current.CRC = this.CreateCRC(info);
                        }
                        else
                        {
                            current.CRC = "0";
                        }
                        BuildSettings.WriteLine(Color.Black, "\t... {0}", current.CRC);
                    }
                }
            }
            TimeSpan elapsed = DateTime.UtcNow.Subtract(startTime);
            // Uses the Minutes and Seconds parts, so 75 seconds prints as "1:15".
            BuildSettings.WriteLine(Color.Green, "Operation took {0}:{1}", elapsed.Minutes.ToString(), elapsed.Seconds.ToString("D2"));
            BuildSettings.WriteLine(Color.Green, "[GENERATING CRC FINISHED]");
        }

        /// <summary>
        /// Rewrites the TOC from scratch, writing only the entries marked bIsForTOC. The line
        /// format is the one TocRead parses, and a null CRC is written as 0. Errors are printed and
        /// not thrown, so a failed write leaves the returned list intact.
        /// </summary>
        private void TocWrite(List<TOCInfo> TOC, string TOCPath)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(TOCPath);
                if (fileInfo.Exists)
                {
                    // Resets the attributes first, because File.Delete fails on a read-only file.
                    fileInfo.Attributes = FileAttributes.Normal;
                }
                File.Delete(TOCPath);
                StreamWriter streamWriter = new StreamWriter(TOCPath, false);
                try
                {
                    foreach (var current in TOC)
                    {
                        if (current.bIsForTOC)
                        {
                            if (current.CRC != null)
                            {
                                streamWriter.WriteLine("{0} {1} {2} {3}", current.Size, current.CompressedSize, current.FileName, current.CRC);
                            }
                            else
                            {
                                streamWriter.WriteLine("{0} {1} {2} 0", current.Size, current.CompressedSize, current.FileName);
                            }
                        }
                    }
                }
                finally
                {
                    streamWriter.Close();
                }
            }
            catch (Exception ex)
            {
                string text = ex.ToString();
                Console.WriteLine(text);
                Debug.WriteLine(text);
            }
        }

        /// <summary>
        /// Returns the first entry whose name matches, ignoring case, or null when none does.
        /// </summary>
        private TOCInfo TocFindInfoFromConsoleName(List<TOCInfo> TOC, string ConsoleName)
        {
            foreach (TOCInfo tocInfo in TOC)
            {
                if (tocInfo.FileName.Equals(ConsoleName, StringComparison.OrdinalIgnoreCase))
                {
                    return tocInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// Clears TargetPaths and refills it with every destination that exists, or that could be
        /// created, each ending in '\'. Under NoSync, missing folders are only reported but still
        /// counted as targets. A failed creation is logged and that path is skipped. The method
        /// returns false only when no path is left.
        /// </summary>
        private bool PcInit(TOCSettings BuildSettings, List<string> TargetPaths)
        {
            bool result = false;
            TargetPaths.Clear();
            foreach (string destinationPath in BuildSettings.DestinationPaths)
            {
                var info = new DirectoryInfo(destinationPath);
                if (!info.Exists)
                {
                    if (BuildSettings.NoSync)
                    {
                        BuildSettings.WriteLine(Color.Black, "Would create directory: '{0}'", destinationPath);
                        // Once this is set by one missing path, every later destination is
                        // accepted too. This can happen only under NoSync.
                        result = true;
                    }
                    else
                    {
                        BuildSettings.WriteLine(Color.Black, "Creating directory: '{0}'", destinationPath);
                        try
                        {
                            info.Create();
                        }
                        catch (Exception exc)
                        {
                            BuildSettings.WriteLine(Color.Red, string.Format("Error: {0}", exc.Message));
                        }
                        // Refresh updates the cached Exists value, so the check below sees the
                        // folder that was just created.
                        info.Refresh();
                    }
                }
                if (info.Exists || result)
                {
                    string targetPath = destinationPath;
                    if (!destinationPath.EndsWith("\\"))
                    {
                        targetPath = destinationPath + "\\";
                    }
                    TargetPaths.Add(targetPath);
                }
            }
            if (TargetPaths.Count > 0)
            {
                return true;
            }
            BuildSettings.WriteLine(Color.Red, "Error: Failed to find any valid target paths.");
            return false;
        }

        /// <summary>
        /// Copies in two passes, syncable content first and then everything else, including TOC
        /// files, so each TOC arrives after the files it lists. Both passes add to the same byte
        /// counter. The second pass runs even if the first failed, and the result is false if
        /// either pass failed.
        /// </summary>
        private bool PcSync(List<List<TOCInfo>> TOCList, TOCSettings BuildSettings)
        {
            List<string> targetPaths = new List<string>();
            bool result = this.PcInit(BuildSettings, targetPaths);
            if (!result)
            {
                return false;
            }

            BuildSettings.WriteLine(Color.Green, "[SYNCING WITH FOLDERS STARTED]");
            DateTime startTime = DateTime.UtcNow;
            long numBytes = 0L;
            result = this.PcCopyFiles(BuildSettings, targetPaths, TOCList, true, ref numBytes);
            result &= this.PcCopyFiles(BuildSettings, targetPaths, TOCList, false, ref numBytes);
            TimeSpan elapsed = DateTime.UtcNow.Subtract(startTime);
            // PcCopyFiles already counts the data once for each target path. The constant is
            // 1/2^30, so the result is in GiB. Example: 2 targets × 536870912 bytes = 1.00 GB.
            BuildSettings.WriteLine(Color.Black, "\r\nOperation synced {0} GB taking {1}:{2}", (numBytes * 9.313225746154785E-10).ToString("0.00"), elapsed.Minutes.ToString(), elapsed.Seconds.ToString("D2"));
            if (BuildSettings.VerboseOutput)
            {
                BuildSettings.WriteLine(Color.Black, "[PERFCOUNTER] {0}PCSyncBytes {1}", BuildSettings.GameName, numBytes.ToString());
            }
            BuildSettings.WriteLine(Color.Green, "[SYNCING WITH FOLDERS FINISHED]");
            return result;
        }

        /// <summary>
        /// The checks run in this order: a missing source means no copy; Force means copy; then a
        /// missing destination, a different length or an older destination write time each mean
        /// copy. Otherwise no copy is made. For example, a destination of equal length written
        /// later than the source is skipped without comparing content.
        /// </summary>
        private bool PcRequireCopy(TOCSettings BuildSettings, FileInfo SrcFile, FileInfo DstFile)
        {
            if (!SrcFile.Exists)
            {
                if (BuildSettings.VerboseOutput)
                {
                    BuildSettings.WriteLine(Color.Green, "Source file: '" + SrcFile.ToString() + "' does not exist (do not copy)");
                }
                return false;
            }
            if (BuildSettings.Force)
            {
                if (BuildSettings.VerboseOutput)
                {
                    BuildSettings.WriteLine(Color.Green, "'" + DstFile.ToString() + "' force copying (copy)");
                }
                return true;
            }
            if (!DstFile.Exists)
            {
                if (BuildSettings.VerboseOutput)
                {
                    BuildSettings.WriteLine(Color.Green, "Dest file: '" + DstFile.ToString() + " does not exist (copy)");
                }
                return true;
            }
            if (DstFile.Length != SrcFile.Length)
            {
                if (BuildSettings.VerboseOutput)
                {
                    BuildSettings.WriteLine(Color.Green, "'" + DstFile.ToString() + "' is a different size (copy)");
                }
                return true;
            }
            if (DateTime.Compare(DstFile.LastWriteTimeUtc, SrcFile.LastWriteTimeUtc) < 0)
            {
                if (BuildSettings.VerboseOutput)
                {
                    BuildSettings.WriteLine(Color.Green, "'" + DstFile.ToString() + "' is older (copy)");
                }
                return true;
            }
            if (BuildSettings.VerboseOutput)
            {
                BuildSettings.WriteLine(Color.Green, "'" + DstFile.ToString() + "' == '" + SrcFile.ToString() + "' (do not copy)");
            }
            return false;
        }

        /// <summary>
        /// Visits every target path, every TOC and every entry belonging to this pass. The
        /// destination is the target path plus TargetBaseDirectory plus the name without "..\".
        /// copiedPaths ensures that a file appearing in several language TOCs is copied once per
        /// destination. The method returns false at the first failed copy, before the mismatch
        /// report.
        /// </summary>
        private bool PcCopyFiles(TOCSettings BuildSettings, List<string> TargetPaths, List<List<TOCInfo>> TOCList, bool bDoSyncableFiles, ref long NumBytesPublished)
        {
            Dictionary<string, string> copiedPaths = new Dictionary<string, string>();
            List<string> mismatchedFiles = new List<string>();

            foreach (string targetPath in TargetPaths)
            {
                foreach (List<TOCInfo> toc in TOCList)
                {
                    foreach (TOCInfo info in toc)
                    {
                        // A true bDoSyncableFiles selects entries with bIsForSync and not bIsTOC.
                        // A false value selects everything else, so each entry falls into exactly
                        // one of the two passes.
                        if ((info.bIsForSync && !info.bIsTOC) == bDoSyncableFiles)
                        {
                            // remove '..'
                            string file = info.FileName;
                            if (file.StartsWith(@"..\"))
                            {
                                file = file.Substring(3);
                            }
                            var destination = Path.Combine(targetPath, Path.Combine(BuildSettings.TargetBaseDirectory, file));
                            if (!copiedPaths.ContainsKey(destination))
                            {
                                copiedPaths[destination] = destination;
                                if (BuildSettings.bInvertedCopy)
                                {
                                    // Inverted copy reverses the direction. The destination path
                                    // becomes the source, and the "..\"-relative TOC name becomes
                                    // the target.
                                    if (!this.PcCopyFile(BuildSettings, mismatchedFiles, destination, info.FileName, info.CRC))
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    if (!this.PcCopyFile(BuildSettings, mismatchedFiles, info.FileName, destination, info.CRC))
                                    {
                                        return false;
                                    }
                                }
                            }
                            // Counted for every matching entry on every target path, including
                            // those skipped as already copied or found up to date. Two targets
                            // double the total.
                            NumBytesPublished += info.Size;
                        }
                    }
                }
            }
            if (mismatchedFiles.Count > 0)
            {
                BuildSettings.WriteLine(Color.Red, "[CRC MISMATCHED FILES]");
                foreach (var mismatchedFile in mismatchedFiles)
                {
                    BuildSettings.WriteLine(Color.Red, mismatchedFile);
                }
            }
            // CRC mismatches and missing files do not stop the loop, but they make this pass
            // return false.
            return mismatchedFiles.Count == 0;
        }

        /// <summary>
        /// When PcRequireCopy says a copy is needed, this creates the folder and copies the file
        /// unless NoSync is set, retrying each step up to 5 times. If VerifyCopy is set and nothing
        /// failed, it then checks the destination against SrcCRC. A copy failure returns false,
        /// while CRC mismatches and missing files are only recorded in CRCMismatchedFiles.
        /// </summary>
        private bool PcCopyFile(TOCSettings BuildSettings, List<string> CRCMismatchedFiles, string SourcePath, string DestPath, string SrcCRC)
        {
            var result = true;
            var srcFile = new FileInfo(SourcePath);

            var dstFile = new FileInfo(DestPath);
            if (this.PcRequireCopy(BuildSettings, srcFile, dstFile))
            {
                if (!BuildSettings.NoSync)
                {
                    var bFolderCreated = false;
                    var bCopied = false;
                    BuildSettings.WriteLine(Color.Black, "Copying {0} to {1}", SourcePath, DestPath);
                    var folderAttempts = 0;
                    // Each failure waits 30 seconds, so 5 failed attempts take about 150 seconds
                    // before giving up.
                    while (!bFolderCreated)
                    {
                        if (folderAttempts >= 5)
                        {
                            break;
                        }
                        try
                        {
                            FileInfo destInfo = new FileInfo(DestPath);
                            if (!destInfo.Directory.Exists)
                            {
                                BuildSettings.WriteLine(Color.Black, " ... Creating folder " + destInfo.Directory.FullName);
                                destInfo.Directory.Create();
                                destInfo.Directory.Refresh();
                            }
                            bFolderCreated = true;
                        }
                        catch (Exception ex)
                        {
                            bFolderCreated = false;
                            folderAttempts++;
                            string message = "Unspecified";
                            try
                            {
                                if (ex.Message != null)
                                {
                                    message = ex.Message;
                                }
                            }
                            catch (Exception)
                            {
                            }
                            BuildSettings.WriteLine(Color.Orange, "=> NETWORK WRITE ERROR: {0}", message);
                            Thread.Sleep(30000);
                        }
                    }
                    var copyAttempts = 0;
                    // Copying starts only if the folder step succeeded. A false bFolderCreated
                    // skips straight to the failure report.
                    while (bFolderCreated && !bCopied)
                    {
                        if (copyAttempts >= 5)
                        {
                            break;
                        }
                        try
                        {
                            FileInfo fileInfo = new FileInfo(DestPath);
                            if (fileInfo.Exists)
                            {
                                // Clears read-only and deletes any existing target first, so
                                // CopyTo does not fail on a read-only destination.
                                fileInfo.IsReadOnly = false;
                                fileInfo.Delete();
                                fileInfo.Refresh();
                            }
                            srcFile.CopyTo(DestPath, true);
                            bCopied = true;
                        }
                        catch (Exception ex2)
                        {
                            ++copyAttempts;
                            string message = "Unspecified";
                            try
                            {
                                if (ex2.Message != null)
                                {
                                    message = ex2.Message;
                                }
                            }
                            catch (Exception)
                            {
                            }
                            BuildSettings.WriteLine(Color.Orange, "=> NETWORK WRITE ERROR: {0}", message);
                            Thread.Sleep(30000);
                        }
                    }

                    // Either step exhausting its attempts makes the method return false, which
                    // stops PcCopyFiles.
                    if (!bFolderCreated || !bCopied)
                    {
                        result = false;
                        BuildSettings.WriteLine(Color.Red, "==> NETWORK WRITE ERROR: Failed to copy '{0}' after {1} retries 60 seconds apart.", srcFile.Name, 5.ToString());
                    }
                    // SleepDelay, in milliseconds, is waited after every real copy attempt,
                    // whether it succeeded or not.
                    Thread.Sleep(BuildSettings.SleepDelay);
                }
                else if (!BuildSettings.VerifyCopy)
                {
                    BuildSettings.WriteLine(Color.Black, "Would copy {0} to {1}", SourcePath, DestPath);
                }
                else
                {
                    BuildSettings.WriteLine(Color.Black, "Verifying {0}", DestPath);
                }
                var readAttempts = 0;
                // Verification happens only for files that PcRequireCopy flagged, so destinations
                // judged up to date are never hashed. Under NoSync, the existing destination is
                // verified instead of a fresh copy.
                if (BuildSettings.VerifyCopy && result)
                {
                    dstFile.Refresh();
                    // A file not yet visible, as on a network share, is looked for again a minute
                    // later, up to 5 times.
                    while (readAttempts < 5)
                    {
                        if (dstFile.Exists)
                        {
                            break;
                        }
                        readAttempts++;
                        // The read error is logged on each retry only under NoSync. In both modes
                        // the method waits 60 seconds before looking again.
                        if (BuildSettings.NoSync)
                        {
                            BuildSettings.WriteLine(Color.Orange, "=> NETWORK READ ERROR\r\n");
                        }
                        Thread.Sleep(60000);
                        dstFile.Refresh();
                    }
                    // A value below 5 means the file appeared within the retries.
                    if (readAttempts < 5)
                    {
                        // A "0" CRC means the TOC has none, which is reported as a note rather
                        // than an error. Otherwise the destination is hashed by CreateCRC, and the
                        // exact string comparison works because both sides use the same lowercase
                        // hex format.
                        if (!SrcCRC.Equals("0"))
                        {
                            string dstCRC = this.CreateCRC(dstFile);
                            if (!SrcCRC.Equals(dstCRC))
                            {
                                BuildSettings.WriteLine(Color.Red, "==> ERROR: CRC Mismatch");
                                CRCMismatchedFiles.Add(string.Format("Error: CRC Mismatch for '{0}'", DestPath));
                            }
                        }
                        else
                        {
                            BuildSettings.WriteLine(Color.Red, "Note: No CRC available for '{0}'", DestPath);
                        }
                    }
                    else
                    {
                        CRCMismatchedFiles.Add("Error: Missing file '" + DestPath + "'");
                        BuildSettings.WriteLine(Color.Red, "==> NETWORK READ ERROR: Failed to read '{0}' after {1} retries 60 seconds apart.", dstFile.Name, readAttempts.ToString());
                    }
                    Thread.Sleep(BuildSettings.SleepDelay);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the MD5 of the whole file as lowercase hex: 16 bytes give 32 characters. The
        /// file is opened for reading with FileShare.Read, so other readers are not blocked, and
        /// the stream is closed before the string is built.
        /// </summary>
        private string CreateCRC(FileInfo SrcFile)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] hash;
            using (FileStream stream = SrcFile.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                hash = md5.ComputeHash(stream);
            }
            // Each byte becomes two hex digits, so the capacity is hash.Length * 2, which is 32
            // for MD5.
            StringBuilder stringBuilder = new StringBuilder(hash.Length << 1);
            for (int i = 0; i < hash.Length; i++)
            {
                stringBuilder.Append(hash[i].ToString("x2"));
            }
            return stringBuilder.ToString();
        }

        private bool FilterFileName(string FileName, string Filter)
        {
            // Without '*', the whole name must equal the filter, ignoring case.
            if (!Filter.Contains("*"))
            {
                return FileName.Equals(Filter, StringComparison.OrdinalIgnoreCase);
            }
            // Splitting on '*' leaves empty first or last parts for leading or trailing wildcards.
            // For example, "*.tmp" gives ["", ".tmp"]: bLeadingWildcard is true, partCount is 2
            // and matching starts at part 1.
            var parts = Filter.Split('*');
            var bLeadingWildcard = parts[0].Length == 0;
            var bTrailingWildcard = parts[parts.Length - 1].Length == 0;
            int partCount;
            // An empty last part is not counted, so "abc*" gives ["abc", ""] and partCount 1.
            if (parts[parts.Length - 1].Length == 0)
            {
                partCount = parts.Length - 1;
            }
            else
            {
                partCount = parts.Length;
            }
            int partIndex = bLeadingWildcard ? 1 : 0;
            int charIndex = 0;
            // For an empty name the loop is skipped. Then only filters whose parts are all empty,
            // such as "*" with partIndex == partCount == 1, can match.
            if (0 < FileName.Length)
            {
                // Wildcard match: each literal part between '*'s must occur in order, anchored at
                // the current position; without a leading '*' the first part must start the name.
                // After a match charIndex jumps to the last character of the part and the ++ below
                // moves past it. Example: "a*b" on "axb" matches 'a' at 0, then scans to 'b' at 2,
                // leaving partIndex == partCount.
                while (partIndex < partCount && (bLeadingWildcard || partIndex > 0 || charIndex == 0))
                {
                    if (char.ToLowerInvariant(FileName[charIndex]) == char.ToLowerInvariant(parts[partIndex][0]) && FileName.IndexOf(parts[partIndex], charIndex, StringComparison.OrdinalIgnoreCase) == charIndex)
                    {
                        charIndex = parts[partIndex].Length + charIndex - 1;
                        partIndex++;
                    }
                    charIndex++;
                    if (charIndex >= FileName.Length)
                    {
                        break;
                    }
                }
            }
            // Every part must have matched, and without a trailing '*' the last part must end at
            // the end of the name. "*.tmp" on "a.tmp" matches ".tmp" at index 1 and charIndex ends
            // at 5, the length, so it returns true. On "a.tmp.bak" charIndex stops at 5, not 9, so
            // it returns false.
            return partIndex == partCount && (bTrailingWildcard || charIndex == FileName.Length);
        }

        /// <summary>
        /// Splits the path on both separators and tests every segment except the last, which is the
        /// file name, using the same wildcard rules as FilterFileName. The first matching segment
        /// returns true. For example, "C:\Proj\FooGame\Cooked\A.upk" with filter "Cooked" matches,
        /// and the drive segment "C:" is tested as well.
        /// </summary>
        private bool FilterDirectory(string FullPath, string Filter)
        {
            string[] segments = FullPath.Split('/', '\\');
            for (var i = 0; i < segments.Length - 1; i++)
            {
                var segment = segments[i];
                bool bMatches;
                if (!Filter.Contains("*"))
                {
                    bMatches = segment.Equals(Filter, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    var parts = Filter.Split('*');
                    var bLeadingWildcard = parts[0].Length == 0;
                    var bTrailingWildcard = parts[parts.Length - 1].Length == 0;
                    int partCount;
                    if (parts[parts.Length - 1].Length == 0)
                    {
                        partCount = parts.Length - 1;
                    }
                    else
                    {
                        partCount = parts.Length;
                    }
                    int partIndex = bLeadingWildcard ? 1 : 0;
                    int charIndex = 0;
                    if (0 < segment.Length)
                    {
                        while (partIndex < partCount && (bLeadingWildcard || partIndex > 0 || charIndex == 0))
                        {
                            if (char.ToLowerInvariant(segment[charIndex]) == char.ToLowerInvariant(parts[partIndex][0]) && segment.IndexOf(parts[partIndex], charIndex, StringComparison.OrdinalIgnoreCase) == charIndex)
                            {
                                charIndex = parts[partIndex].Length + charIndex - 1;
                                partIndex++;
                            }
                            charIndex++;
                            if (charIndex >= segment.Length)
                            {
                                break;
                            }
                        }
                    }
                    bMatches = partIndex == partCount && (bTrailingWildcard || charIndex == segment.Length);
                }
                if (bMatches)
                {
                    return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            // Same text as Name, the platform enum name.
            return this.mType.ToString();
        }

        /// <summary>
        /// Checks the arguments, names the TOC after the platform and language, and resolves it
        /// under "..\&lt;GameName&gt;\" from the current directory. It then builds the entry list,
        /// optionally reuses old CRCs, optionally computes missing ones, and optionally writes the
        /// file. Merging runs before hashing so that only changed files are hashed, and hashing
        /// runs before writing so that the file holds the CRCs.
        /// </summary>
        public List<TOCInfo> GenerateTOC(string TagSetName, TOCSettings BuildSettings, string Language)
        {
            if (BuildSettings == null)
            {
                throw new ArgumentNullException("BuildSettings");
            }
            if (Language == null)
            {
                throw new ArgumentNullException("Language");
            }
            var languages = BuildSettings.Languages;
            if (languages == null || languages.Length == 0)
            {
                // The default is written back into BuildSettings, so later callers see Languages
                // as ["INT"].
                BuildSettings.Languages = new[]
                {
                    "INT"
                };
            }
            if (Language.Length != 3)
            {
                throw new ArgumentException("Languages must be 3 characters long i.e. \"INT\".", "Language");
            }
            // Upper-cased only after the length check. "int" becomes "INT" and gets the name
            // without a suffix, such as "XTOC.txt" for platform X, while "deu" gives
            // "XTOC_DEU.txt".
            Language = Language.ToUpper();
            string tocFileName;
            if (Language.Equals("INT"))
            {
                tocFileName = string.Format("{0}TOC.txt", this.mType.ToString());
            }
            else
            {
                tocFileName = string.Format("{0}TOC_{1}.txt", this.mType.ToString(), Language);
            }
            // With current directory "C:\Proj\Binaries", game "FooGame" and platform X, this gives
            // "C:\Proj\Binaries\..\FooGame\XTOC.txt". The ".." is not collapsed here.
            var tocPath = Path.Combine(Directory.GetCurrentDirectory(), string.Format("..\\{0}\\{1}", BuildSettings.GameName, tocFileName));
            if (BuildSettings.bCaseSensitiveFileSystem)
            {
                // The whole path is upper-cased, including the drive and the parent folders, not
                // just the file name.
                tocPath = tocPath.ToUpper();
            }
            BuildSettings.WriteLine(Color.Black, "Using TOC: {0}", tocPath);
            Tag[] tags = null;
            if (TagSetName != null)
            {
                // The first tag set whose name matches, ignoring case, wins. If none matches, tags
                // stays null and TocBuild then includes every group regardless of tag.
                var tagSets = this.mSharedSettings.TagSets;
                for (int i = 0; i < tagSets.Length; i++)
                {
                    var tagSet = tagSets[i];
                    if (TagSetName.Equals(tagSet.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        tags = tagSet.Tags;
                        BuildSettings.WriteLine(Color.Black, "Using tagset: {0}", tagSet.Name);
                        break;
                    }
                }
                if (tags == null)
                {
                    BuildSettings.WriteLine(Color.Black, "No tagset found matching: {0}", TagSetName);
                }
            }
            // TocBuild receives only the file name and computes its own location for the
            // self-entry from GameName and the parent of the current directory.
            var list = this.TocBuild(tocFileName, BuildSettings, tags, Language);
            if (BuildSettings.MergeExistingCRC)
            {
                var tocFile = new FileInfo(tocPath);
                if (tocFile.Exists)
                {
                    var oldTOC = this.TocRead(tocPath);
                    this.TocMerge(list, oldTOC, tocFile.LastWriteTimeUtc);
                }
            }
            if (BuildSettings.ComputeCRC)
            {
                this.TocGenerateCRC(list, tocFileName, BuildSettings);
            }
            if (BuildSettings.GenerateTOC)
            {
                this.TocWrite(list, tocPath);
            }
            return list;
        }

        public bool TargetSync(TOCSettings BuildSettings)
        {
            // With no tag set and no delegates, only device targets and destination folders are
            // synced.
            return this.TargetSync(BuildSettings, null, null, null);
        }
        /// <summary>
        /// Builds one TOC per entry of BuildSettings.Languages, in order, so Languages must be
        /// non-null here. It is enumerated before GenerateTOC could fill in the default. Then each
        /// configured kind of output runs in turn: targets, folders, zip and ISO. A failure in one
        /// does not skip the others, and the result is true only if all of them succeed.
        /// </summary>
        public bool TargetSync(TOCSettings BuildSettings, string TagSetName, SaveIsoDelegate SaveIso, SaveZipDelegate SaveZip)
        {
            bool result = true;
            List<List<TOCInfo>> list = new List<List<TOCInfo>>();
            string[] languages = BuildSettings.Languages;
            for (int i = 0; i < languages.Length; i++)
            {
                string Language = languages[i];
                list.Add(this.GenerateTOC(TagSetName, BuildSettings, Language));
            }
            if (BuildSettings.TargetsToSync.Count > 0 && !this.TargetSync(BuildSettings, list))
            {
                result = false;
            }
            if (BuildSettings.DestinationPaths.Count > 0 && !this.PcSync(list, BuildSettings))
            {
                result = false;
            }
            // Zip and ISO output each need a non-empty list in BuildSettings and a non-null
            // delegate. If either is missing, that output is skipped without affecting the result.
            if (BuildSettings.ZipFiles.Count > 0 && SaveZip != null && !SaveZip(list, BuildSettings))
            {
                result = false;
            }
            if (BuildSettings.IsoFiles.Count > 0 && SaveIso != null && !SaveIso(list, BuildSettings))
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Syncs the TOCs' sync entries to each target named in TargetsToSync; a name that no
        /// target has fails the sync, and the other targets are still synced.
        /// </summary>
        private bool TargetSync(TOCSettings BuildSettings, List<List<TOCInfo>> TOCList)
        {
            var result = true;
            BuildSettings.WriteLine(Color.Green, "[SYNCING WITH TARGETS STARTED]");
            foreach (var targetName in BuildSettings.TargetsToSync)
            {
                // Looks targets up by scanning Values case-insensitively, so "Dev1" finds a target
                // stored under "DEV1", which the dictionary's own lookup would not.
                PlatformTarget target = null;
                foreach (var current in this.mTargets.Values)
                {
                    if (current.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase))
                    {
                        target = current;
                        break;
                    }
                }
                if (target == null)
                {
                    BuildSettings.WriteLine(Color.Red, "Error: Failed to find target '{0}'", targetName);
                    result = false;
                    continue;
                }
                // Called once per target before any Sync call on that target.
                target.InitializeSyncing();
                foreach (var toc in TOCList)
                {
                    foreach (var info in toc)
                    {
                        // Every sync entry of every TOC is sent to the target, with no
                        // cross-language de-duplication as in PcCopyFiles, and Sync's outcome does
                        // not change the result.
                        if (info.bIsForSync)
                        {
                            target.Sync(BuildSettings, info);
                        }
                    }
                }
            }
            BuildSettings.WriteLine(Color.Green, "[SYNCING WITH TARGETS FINISHED]");
            return result;
        }

        /// <summary>
        /// Asks the tools DLL for its targets and adds each one not listed yet, by name.
        /// </summary>
        internal unsafe void EnumerateAvailableTargets()
        {
            // The first call, with a null buffer and size 0, returns the number of targets used to
            // size the array. The second call fills the pinned array.
            var handles = new IntPtr[this.ConsoleSupport->EnumerateTargets(null, 0)];
            int count;
            fixed (IntPtr* handlePtr = handles)
            {
                // The returned count is capped at the array length, so the loop below never reads
                // past the buffer.
                count = Math.Min(handles.Length, this.ConsoleSupport->EnumerateTargets(handlePtr, handles.Length));
            }
            for (var i = 0; i < count; i++)
            {
                var target = new PlatformTarget(new TargetHandle(handles[i]), this);
                // An existing name keeps its original target object and the new handle is dropped.
                // Targets are added by later enumerations but never removed by them.
                if (!this.mTargets.ContainsKey(target.Name))
                {
                    this.mTargets.Add(target.Name, target);
                }
            }
            this.mTargetEnumerationCount++;
        }

        /// <summary>
        /// Clears the target list, then frees the native support object.
        /// </summary>
        private void ReleaseManagedResources()
        {
            this.mTargets.Clear();
            this.ReleaseNativeResources();
        }

        private unsafe void ReleaseNativeResources()
        {
            // Nulling the pointer makes a second release do nothing, so disposing twice is
            // harmless.
            if (this.mConsoleSupport != null)
            {
                this.mConsoleSupport->Destroy();
                this.mConsoleSupport = null;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool bDisposing)
        {
            // Native resources are released on both paths. The target dictionary is cleared only
            // when disposing from code, not from a finalizer.
            if (bDisposing)
            {
                this.ReleaseManagedResources();
            }
            else
            {
                this.ReleaseNativeResources();
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            // Everything has already been released, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }
        static Platform()
        {
            // The order defines the switch cases in TocIncludeFiles: index 0 is %GAME% through
            // index 8, %NOTTEXEXTENSION%.
            ValidExpansions = new string[]
            {
                "%GAME%",
                "%NOTGAME%",
                "%NOTROOTGAME%",
                "%LANGUAGE%",
                "%NOTLANGUAGE%",
                "%PLATFORM%",
                "%NOTPLATFORM%",
                "%TEXEXTENSION%",
                "%NOTTEXEXTENSION%"
            };
        }

        /// <summary>
        /// Exposes a raw window handle through IWin32Window, the type Windows Forms accepts as an
        /// owner window.
        /// </summary>
        private class HwndWrapper : IWin32Window
        {
            private IntPtr mHandle;

            public virtual IntPtr Handle
            {
                get
                {
                    return this.mHandle;
                }
            }

            public HwndWrapper(IntPtr hWnd)
            {
                this.mHandle = hWnd;
            }
        }

        /// <summary>
        /// The return value is marshalled as a one-byte bool. The delegate receives every language
        /// TOC and returns false to mark the sync as failed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool SaveIsoDelegate(List<List<TOCInfo>> TOCList, TOCSettings BuildSettings);

        /// <summary>
        /// Same shape as SaveIsoDelegate. TargetSync calls it only when BuildSettings.ZipFiles is
        /// non-empty.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool SaveZipDelegate(List<List<TOCInfo>> TOCList, TOCSettings BuildSettings);
    }
}
