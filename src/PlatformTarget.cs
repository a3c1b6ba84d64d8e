using System;
using System.Collections.Generic;
using System.IO;
using UnrealControls;
using System.Drawing;
using System.Diagnostics;
using System.Net;

namespace ConsoleInterface
{
	public partial class PlatformTarget
	{
		private Platform mOwner;

		// Method that the game console will call to output a line of log
		private TTYOutputDelegate mTTYCallback;

		// Method that the game console will call to tell the tools of a crash / exception
		private CrashCallbackDelegate mCrashCallback;

		// Store the existing directories as a speed opimization for delete-before-put actions
		private Dictionary<String, String> ExistingDirectories;

		// Handle for all the raw function calls for this target
		private TargetHandle mHandle;

		internal TargetHandle Handle
		{
			get
			{
				return mHandle;
			}
		}

		public unsafe string Name
		{
			get { return mOwner.ConsoleSupport->GetTargetName(mHandle); }
		}

		public Platform ParentPlatform
		{
			get	{ return mOwner; }
		}

		private static bool mHasParsedHosts = false;
		private static Dictionary<uint, string> mHosts = new Dictionary<uint, string>();
		/// <summary>
		/// Builds a map from IPv4 address to the first host name on each line of the system hosts
		/// file. The flag is set first, so a failed read is not tried again. Any error is only
		/// logged, which leaves the map empty or partly filled.
		/// </summary>
		private static void ParseHostsFile()
		{
			string[] Lines = null;
			try
			{
				mHasParsedHosts = true;
				Lines = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers\\etc\\hosts"));
				foreach (string Line in Lines)
				{
					// Comment lines and blank lines are skipped.
					if (!Line.StartsWith("#") && Line.Length > 0 )
					{
						string[] Bits = Line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
						IPAddress Addr;
						if (Bits.Length >= 2 && IPAddress.TryParse(Bits[0], out Addr))
						{
							// Key is the four address bytes read as a uint, which must match
							// ResolveIPFromHostFile. An IPv6 entry yields only its first four
							// bytes, and a later duplicate address overwrites an earlier one.
							mHosts[BitConverter.ToUInt32(Addr.GetAddressBytes(), 0)] = Bits[1];
						}
					}
				}
			}
			catch (Exception E)
			{
				Debug.WriteLine(E.ToString());
			}
		}

		public PlatformTarget(TargetHandle Handle, Platform Owner)
		{
			if (Owner == null)
			{
				throw (new ArgumentNullException("Owner"));
			}
			mOwner = Owner;

			mHandle = Handle;
			ExistingDirectories = new Dictionary<String, String>();
			// The hosts file is read once per process, when the first target is created.
			if (!PlatformTarget.mHasParsedHosts)
			{
				PlatformTarget.ParseHostsFile();
			}
		}

		/// <summary>
		/// Force copies even when NeedsToCopyFile says the file is current. NoSync only logs what
		/// would be copied. A copy that throws counts as a failure and is logged instead of being
		/// rethrown.
		/// </summary>
		public void Sync(TOCSettings BuildSettings, TOCInfo Entry)
		{
			// remove '..', as PcCopyFiles does, so that a target gets the layout that a folder gets
			String FileName = Entry.FileName.StartsWith(@"..\") ? Entry.FileName.Substring(3) : Entry.FileName;
			String TargetFileName = Path.Combine(BuildSettings.TargetBaseDirectory, FileName);

			if (BuildSettings.Force || NeedsToCopyFile(Entry.FileName, TargetFileName, false))
			{
				bool bCopied = true;
				if (!BuildSettings.NoSync)
				{
					BuildSettings.WriteLine(Color.Black, "Copying {0} to {1}: {2}", Entry.FileName, Name, TargetFileName);
					try
					{
						bCopied = CopyFileToTarget(Entry.FileName, TargetFileName);
					}
					catch (Exception )
					{
						bCopied = false;
					}
					if (!bCopied)
					{
						BuildSettings.WriteLine(Color.Red, "Failed copy: {0}: {1}", Name, TargetFileName);
					}
				}
				else
				{
					BuildSettings.WriteLine(Color.Blue, "Would copy {0} to {1}: {2}", Entry.FileName, Name, TargetFileName);
				}
			}
		}

		/// <summary>
		/// Asks the tools DLL whether the file differs on this target; bReverse compares the other
		/// way round, from the target to the PC.
		/// </summary>
		public unsafe bool NeedsToCopyFile(string SourceFilename, string DestFilename, bool bReverse)
		{
			return mOwner.ConsoleSupport->NeedsToCopyFile(mHandle, SourceFilename, DestFilename, bReverse);
		}

		public unsafe bool CopyFileToTarget(string SourceFilename, string DestFilename)
		{
			return mOwner.ConsoleSupport->CopyFile(mHandle, SourceFilename, DestFilename);
		}

		/// <summary>
		/// Clears the cached directory list so each sync pass checks the target again.
		/// </summary>
		public void InitializeSyncing()
		{
			ExistingDirectories.Clear();
		}

		/// <summary>
		/// Returns the host name from the hosts file when there is one; otherwise returns the input
		/// unchanged, including text that is not an IP address.
		/// </summary>
		public static string ResolveIPFromHostFile(string IpAddr)
		{
			IPAddress Addr = null;
			string HostName = null;
			if (IPAddress.TryParse(IpAddr, out Addr))
			{
				uint HostAddr = BitConverter.ToUInt32(Addr.GetAddressBytes(), 0);
				if (mHosts.TryGetValue(HostAddr, out HostName))
				{
					IpAddr = HostName;
				}
			}
			return IpAddr;
		}
	}
}
