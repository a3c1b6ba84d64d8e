using System;
using System.Xml.Serialization;

namespace ConsoleInterface
{
	// Used for pruning
	[Serializable]
	public class Tag
	{
		/// <summary>
		/// Tag objects only carry a name; FileGroup.Tag refers to tags by this name.
		/// </summary>
		[XmlAttribute]
		public string Name;
		public Tag()
		{
			Name = null;
		}
	};
	[Serializable]
	public class TagSet
	{
		[XmlAttribute]
		public string Name = String.Empty;
		/// <summary>
		/// Starts empty, not null, so an XML file without the element still gives a usable array.
		/// </summary>
		[XmlArray]
		public Tag[] Tags = new Tag[0];
	};

	// File groups

	/// <summary>
	/// Description of file filter.
	/// </summary>
	[Serializable]
	public class FileFilter
	{
		// The name of the file. Wildcard "*" is allowed at the beginning or end of the string
		[XmlAttribute]
		public string			Name;
		
		// Compare to Name only the filename ("*.txt")
		[XmlAttribute]
		public bool				bIsForFilename;
		
		// Compare to Name the entire "path/to/file.ext" string ("*samepath/*.txt")
		[XmlAttribute]
		public bool				bIsForDirectory;

		/// <summary>
		/// By default the pattern is matched against the file name only, not the full relative
		/// path.
		/// </summary>
		public FileFilter()
		{
			Name = String.Empty;
			bIsForFilename = true;
			bIsForDirectory = false;
		}
	}
	/// <summary>
	/// Description of a file set.
	/// </summary>
	[Serializable]
	public class FileSet
	{
		// The path or filename to use for this set, relative to the root of packaging hole game directory
		[XmlAttribute]
		public string			Path;

		// Should subdirectories be recursed
		[XmlAttribute]
		public bool				bIsRecursive;
		
		// How files should be filtered
		[XmlArray]
		public FileFilter[]		FileFilters;

		/// <summary>
		/// Path stays null until it is read from XML; filters start as an empty array.
		/// </summary>
		public FileSet()
		{
			Path = null;
			bIsRecursive = false;
			FileFilters = new FileFilter[0];
		}
	};
	/// <summary>
	/// A group of files to update to the console.
	/// </summary>
	[Serializable]
	public class FileGroup
	{
		[XmlAttribute]
		public bool				bIsForSync;

		[XmlAttribute]
		public bool				bIsForTOC;

		[XmlAttribute]
		public bool				bDeploy;
		
		// Name of tag associated with this file group used for pruning individual files
		[XmlAttribute]
		public string			Tag;

		// Name of platform associated with this file group used for pruning files versus specific target
		[XmlAttribute]
		public string			Platform;
		
		// Set of files
		[XmlArray]
		public FileSet[]		Files;

		/// <summary>
		/// A group syncs and goes into the TOC unless the XML says otherwise; deploy is off. An
		/// empty Tag means no tag, and a null Platform means no platform.
		/// </summary>
		public FileGroup()
		{
			bIsForSync = true;
			bIsForTOC = true;
			bDeploy = false;
			Tag = String.Empty;
			Platform = null;
			Files = new FileSet[0];
		}
	};

	[Serializable]
	public class GameDescription
	{
		[XmlAttribute]
		public string Name;
		public GameDescription()
		{
			Name = null;
		}
	}
	[Serializable]
	public class LanguageDescription
	{
		[XmlAttribute]
		public string ThreeLetterCode;
		public LanguageDescription()
		{
			ThreeLetterCode = null;
		}
	};
	// A platform Unreal can run on and what it supports
	[Serializable]
	public class PlatformDescription
	{
		[XmlAttribute]
		public string Name;
		/// <summary>
		/// Tells path comparison code on this platform whether case must be kept.
		/// </summary>
		[XmlAttribute]
		public bool bCaseSensitiveFileSystem;
		public PlatformDescription()
		{
			Name = null;
			bCaseSensitiveFileSystem = false;
		}
	}
	[Serializable]
	public class TextureExtensionDescription
	{
		[XmlAttribute]
		public string Name;
		public TextureExtensionDescription()
		{
			Name = null;
		}
	}
	/// <summary>
	/// Configurations that are shared for all usage contexts.
	/// </summary>
	[Serializable]
	public class SharedSettings
	{
		// Known games Unreal can run
		[XmlArray]
		public GameDescription[]			KnownGames = new GameDescription[0];

		// Known platforms Unreal can run on
		[XmlArray]
		public PlatformDescription[]		KnownPlatforms = new PlatformDescription[0];

		// Known languages this installation supports
		[XmlArray]
		public LanguageDescription[]		KnownLanguages = new LanguageDescription[0];

		// Known extensions for textures
		[XmlArray]
		public TextureExtensionDescription[] KnownTextureExtensions = new TextureExtensionDescription[0];

		// Sets of tags that are applied to individual files for batch pruning
		[XmlArray]
		public TagSet[]						TagSets = new TagSet[0];

		// Groups of files that are shared between multiple games
		[XmlArray]
		public FileGroup[]					FileGroups = new FileGroup[0];
	};
	/// <summary>
	/// Configurations specific to a game. (May extend SharedSettings)
	/// </summary>
	[Serializable]
	public class GameSettings
	{
		// Groups of files that are specific to a game
		[XmlArray]
		public FileGroup[]		FileGroups = new FileGroup[0];

	}
}
