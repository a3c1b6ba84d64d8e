/*
 * Loads the native tools DLL of each requested platform and keeps one Platform per PlatformType
 * bit in a static table, freeing them again on unload, while a small dialog runs its own message
 * loop on a second thread until loading ends. LoadCookerSyncManifest fills the shared settings
 * that each new Platform receives, so it runs before LoadPlatforms if those platforms are to get
 * them. TOCSettings carries file-sync options and turns text into OutputEventArgs for one handler.
 * SyncFileSocket streams each listed file to every connected receiver over TCP as a name, a size,
 * the bytes and a CRC, sending through pooled, reference-counted buffers.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
#endregion

namespace ConsoleInterface
{
	public partial class DLLInterface
	{
		#region Private member variables
		/// <summary>
		/// Null until LoadCookerSyncManifest runs; after a failed load it holds default-constructed
		/// settings.
		/// </summary>
		private static SharedSettings mSharedSettings;
		/// <summary>
		/// One entry per single-bit PlatformType that loaded; a type is never added twice, because
		/// LoadPlatform skips keys already present.
		/// </summary>
		private static Dictionary<PlatformType, Platform> mPlatforms = new Dictionary<PlatformType, Platform>();
		#endregion

		#region Native imports
		[DllImport("kernel32.dll")]
		private static extern bool FreeLibrary(IntPtr hModule);

		[DllImport("kernel32.dll")]
		private static extern IntPtr LoadLibrary(string lpFileName);

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

		/// <summary>
		/// Signature of the DLL export GetConsoleSupport: cdecl, takes the module handle and
		/// returns the native support object.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private unsafe delegate FConsoleSupport* GetConsoleSupportDelegate(IntPtr Module);
		#endregion

		#region Private methods
		/// <summary>
		/// Loads a tools DLL and asks its export GetConsoleSupport for a new native object; null when
		/// the DLL or the export is missing.
		/// </summary>
		private static unsafe FConsoleSupport* LoadPlatformDLL(string DllPath)
		{
			IntPtr Module = LoadLibrary(DllPath);
			if (Module == IntPtr.Zero)
			{
				return null;
			}

			IntPtr GetConsoleSupport = GetProcAddress(Module, "GetConsoleSupport");
			// With no export no Platform will own the handle, so the library is freed here before
			// returning null.
			if (GetConsoleSupport == IntPtr.Zero)
			{
				FreeLibrary(Module);
				return null;
			}
			// On success the module stays loaded and its handle is passed to the export;
			// UnloadPlatform later frees it through Platform.Module.
			return Marshal.GetDelegateForFunctionPointer<GetConsoleSupportDelegate>(GetConsoleSupport)(Module);
		}

		/// <summary>
		/// Runs on the thread started by LoadPlatforms: Application.Run blocks in this thread's
		/// message loop until the form closes itself, which lets the Join in LoadPlatforms return.
		/// A null state shows no dialog.
		/// </summary>
		static void EnumeratingPlatformsUIThread(Object State)
		{
			ManualResetEvent LifetimeEvent = (ManualResetEvent)State;

			if (LifetimeEvent != null)
			{
				Application.Run(new EnumeratingPlatformsForm(LifetimeEvent));
			}
		}
		#endregion

		#region Static properties
		/// <summary>
		/// A live view of the table's values, so it changes as platforms load and unload.
		/// </summary>
		public static ICollection<Platform> Platforms
		{
			get { return mPlatforms.Values; }
		}

		public static int NumberOfPlatforms
		{
			get { return mPlatforms.Count; }
		}

		public static SharedSettings Settings
		{
			get { return mSharedSettings; }
		}
		#endregion

		#region Static methods
		/// <summary>
		/// Returns true if a Platform with a type matching PlatformToCheck was actually loaded.
		/// </summary>
		public static bool HasPlatform(PlatformType PlatformToCheck)
		{
			return mPlatforms.ContainsKey(PlatformToCheck);
		}

		/// <summary>
		/// Attempts to load CookerSync.xml with default values for SharedSettings.
		/// </summary>
		public static bool LoadCookerSyncManifest()
		{
			// The file is read only while no settings exist; once they are set, even to defaults
			// after a failure, later calls return true without reading it.
			if (mSharedSettings == null)
			{
				try
				{
					// The path is relative, so CookerSync.xml is looked up in the current working
					// directory.
					using (XmlReader Reader = XmlReader.Create("CookerSync.xml"))
					{
						XmlSerializer Serializer = new XmlSerializer(typeof(SharedSettings));
						mSharedSettings = (SharedSettings)Serializer.Deserialize(Reader);
					}
				}
				catch (Exception Ex)
				{
					string ErrorMessage = Ex.ToString();
					Console.WriteLine(ErrorMessage);
					System.Diagnostics.Debug.WriteLine(ErrorMessage);
					// Defaults are stored before the message box, so Settings is not null even
					// while the error is on screen.
					mSharedSettings = new SharedSettings();
					MessageBox.Show(null, "CookerSync.xml failed to load; UnrealFrontEnd will not function correctly.\r\n\r\n" + ErrorMessage, "CookerSync.xml Load Error!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return false;
				}
			}
			return true;
		}

		/// <param name="PlatformsToLoad">
		/// Determines which tools are allowed to be loaded.
		/// </param>
		public static unsafe PlatformType LoadPlatform(PlatformType PlatformsToLoad, PlatformType CurrentType, string ToolFolder, string ToolPrefix)
		{
			// Example: PlatformsToLoad = PC|PS3 (9) and CurrentType = PS3 (8): 9 & 8 == 8, so
			// PS3\PS3Tools.dll is tried; if it fails, bit 8 is cleared and 1 is returned. A type
			// already in the table keeps its bit and is not loaded again.
			if ((PlatformsToLoad & CurrentType) == CurrentType && !mPlatforms.ContainsKey(CurrentType))
			{
				FConsoleSupport* ConsoleSupport = LoadPlatformDLL(ToolFolder + "\\" + ToolPrefix + "Tools.dll");
				if (ConsoleSupport != null)
				{
					// The Platform gets mSharedSettings as it is at this moment, null if the
					// manifest has not been loaded, and its targets are enumerated at once as part
					// of the load.
					mPlatforms.Add(CurrentType, new Platform(CurrentType, ConsoleSupport, mSharedSettings));
					mPlatforms[CurrentType].EnumerateAvailableTargets();
				}
				else
				{
					PlatformsToLoad &= ~CurrentType;
				}
			}
			return PlatformsToLoad;
		}

		/// <param name="PlatformsToLoad">
		/// Determines which tools are allowed to be loaded.
		/// </param>
		/// <returns>
		/// A bitmap of all platforms that were actually loaded.
		/// </returns>
		public static PlatformType LoadPlatforms(PlatformType PlatformsToLoad)
		{
			// The "Please be patient" dialog shows on its own thread while the platforms and their
			// targets are enumerated, and closes on its next tick once the event is set; the call
			// returns when it has closed, so that no two dialogs run at once.
			ManualResetEvent LifetimeEvent = new ManualResetEvent(false);
			Thread UIThread = new Thread(EnumeratingPlatformsUIThread);
			UIThread.Start(LifetimeEvent);
			try
			{
				// Each call passes on the mask from the one before, so bits of DLLs that failed
				// are gone by the end, while a bit for a type not tried here, such as Linux (16),
				// comes back as passed in. PC, PCServer and PCConsole all load
				// Win32\WindowsTools.dll; LoadLibrary returns the already loaded module, and each
				// type asks the export again.
				PlatformsToLoad = LoadPlatform(PlatformsToLoad, PlatformType.PC, "Win32", "Windows");
				PlatformsToLoad = LoadPlatform(PlatformsToLoad, PlatformType.PCServer, "Win32", "Windows");
				PlatformsToLoad = LoadPlatform(PlatformsToLoad, PlatformType.PCConsole, "Win32", "Windows");
				PlatformsToLoad = LoadPlatform(PlatformsToLoad, PlatformType.Xbox360, "Xbox360", "Xbox360");
				PlatformsToLoad = LoadPlatform(PlatformsToLoad, PlatformType.PS3, "PS3", "PS3");
				PlatformsToLoad = LoadPlatform(PlatformsToLoad, PlatformType.MacOSX, "Mac", "Mac");
				PlatformsToLoad = LoadPlatform(PlatformsToLoad, PlatformType.IPhone, "IPhone", "IPhone");
				PlatformsToLoad = LoadPlatform(PlatformsToLoad, PlatformType.Android, "Android", "Android");
				PlatformsToLoad = LoadPlatform(PlatformsToLoad, PlatformType.NGP, "NGP", "NGP");
				PlatformsToLoad = LoadPlatform(PlatformsToLoad, PlatformType.WiiU, "WiiU", "WiiU");
				return LoadPlatform(PlatformsToLoad, PlatformType.Flash, "Flash", "Flash");
			}
			finally
			{
				// Set and Join run even when a load throws, so the dialog never outlives the call;
				// the form notices the event within one 500 ms timer tick.
				LifetimeEvent.Set();
				UIThread.Join();
			}
		}

		public static unsafe void UnloadPlatform(PlatformType PlatformsToUnload, PlatformType CurrentType)
		{
			Platform CurrentPlatform = null;
			// Only a type that is both in the mask and in the table is unloaded; any other is
			// ignored.
			if ((PlatformsToUnload & CurrentType) == CurrentType && mPlatforms.ContainsKey(CurrentType))
			{
				mPlatforms.TryGetValue(CurrentType, out CurrentPlatform);
				if (CurrentPlatform != null)
				{
					// The handle is read before Dispose and the library freed after it, so the DLL
					// stays loaded while the Platform is torn down; the table entry is removed
					// last.
					IntPtr ModuleHandle = CurrentPlatform.Module;
					CurrentPlatform.Dispose();
					if (ModuleHandle != IntPtr.Zero)
					{
						FreeLibrary(ModuleHandle);
					}
					mPlatforms.Remove(CurrentType);
				}
			}
		}

		/// <summary>
		/// Tries the same types as LoadPlatforms; passing PlatformType.All (4079) unloads every one
		/// of them.
		/// </summary>
		public static void UnloadPlatforms(PlatformType PlatformsToUnload)
		{
			UnloadPlatform(PlatformsToUnload, PlatformType.PC);
			UnloadPlatform(PlatformsToUnload, PlatformType.PCServer);
			UnloadPlatform(PlatformsToUnload, PlatformType.PCConsole);
			UnloadPlatform(PlatformsToUnload, PlatformType.Xbox360);
			UnloadPlatform(PlatformsToUnload, PlatformType.PS3);
			UnloadPlatform(PlatformsToUnload, PlatformType.MacOSX);
			UnloadPlatform(PlatformsToUnload, PlatformType.IPhone);
			UnloadPlatform(PlatformsToUnload, PlatformType.Android);
			UnloadPlatform(PlatformsToUnload, PlatformType.NGP);
			UnloadPlatform(PlatformsToUnload, PlatformType.WiiU);
			UnloadPlatform(PlatformsToUnload, PlatformType.Flash);
		}

		/// <summary>
		/// Returns false and sets OutPlatform to null when the type is not loaded.
		/// </summary>
		public static bool TryGetPlatform(PlatformType PlatformToGet, ref Platform OutPlatform)
		{
			return mPlatforms.TryGetValue(PlatformToGet, out OutPlatform);
		}
		#endregion
	};

	#region Related declarations

	/// <summary>
	/// Fixed-size wait dialog with a marquee bar and no close box; it closes itself once the event
	/// it was given is set.
	/// </summary>
	public class EnumeratingPlatformsForm : Form
	{
		#region Private member variables
		private ManualResetEvent mAliveEvent;
		#endregion

		#region Constructor / Destructor
		public EnumeratingPlatformsForm(ManualResetEvent LifetimeEvent)
		{
			bool bInited = false;
			try
			{
				InitializeComponent();

				// Prefixes the "Please be patient" title from InitializeComponent with the entry
				// assembly's file name, so an entry assembly App.exe gives "App: Please be
				// patient".
				Text = string.Format("{0}: {1}", Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location), Text);
				mAliveEvent = LifetimeEvent;

				bInited = true;
			}
			finally
			{
				// If initialisation throws, the half-built form is disposed before the exception
				// leaves the constructor.
				if (bInited == false)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// components holds the timer, so disposing it also stops the polling.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					if (components != null)
					{
						components.Dispose();
					}
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
		#endregion

		private void InitializeComponent()
		{
			// Create controls
			this.components = new System.ComponentModel.Container();
			this.label1 = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.mAliveTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(270, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Enumerating all licensed platforms and available targets.";
			// 
			// progressBar1
			// 
			this.progressBar1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.progressBar1.Location = new System.Drawing.Point(15, 25);
			this.progressBar1.MarqueeAnimationSpeed = 50;
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(426, 23);
			this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			this.progressBar1.TabIndex = 1;
			// 
			// mAliveTimer
			// 
			this.mAliveTimer.Enabled = true;
			this.mAliveTimer.Interval = 500;
			this.mAliveTimer.Tick += new System.EventHandler(this.mAliveTimer_Tick);
			// 
			// EnumeratingPlatformsForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.ClientSize = new System.Drawing.Size(453, 59);
			this.ControlBox = false;
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EnumeratingPlatformsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Please be patient";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#region EventHandlers
		private void mAliveTimer_Tick(object sender, EventArgs args)
		{
			// Polls the event with a 1 ms wait so the UI thread never blocks; Close ends
			// Application.Run on that thread.
			bool bKillIt = mAliveEvent.WaitOne(1, false);

			if (bKillIt == true)
			{
				Close();
			}
		}
		#endregion

		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Timer mAliveTimer;
	};

	/// <summary>
	/// Carries one piece of output text and its colour to an OutputHandlerDelegate; the message may
	/// be empty but not null.
	/// </summary>
	public class OutputEventArgs : EventArgs
	{
		#region Properties
		public string Message
		{
			get { return mMessage; }
		}

		public Color TextColor
		{
			get { return mTxtColor; }
		}
		#endregion


		#region Constructor
		public OutputEventArgs(Color TxtColor, string Msg)
		{
			if (Msg == null)
			{
				throw new ArgumentNullException("Msg");
			}
			mMessage = Msg;
			mTxtColor = TxtColor;
		}
		#endregion


		#region Private member variables
		private string mMessage;
		private Color mTxtColor;
		#endregion
	};

	/// <summary>
	/// Options for one file sync plus a sink for its text output; the fields are public and callers
	/// set them after construction.
	/// </summary>
	public class TOCSettings
	{
		#region Public member variables
		public string[] Languages;
		public string GameName;
		public string TargetBaseDirectory;

		// default texture extensions
		public string[] TextureExtensions;

		public Dictionary<string, string> GenericVars;
		public GameSettings GameOptions;
		public List<string> DestinationPaths;
		public List<string> ZipFiles;
		public List<string> IsoFiles;
		public List<string> TargetsToSync;
		public bool MergeExistingCRC;
		public bool ComputeCRC;
		public bool bCaseSensitiveFileSystem;
		public bool NoSync;
		public bool NoDest;
		public bool bInvertedCopy;
		public bool VerifyCopy;
		public bool Force;
		public bool GenerateTOC;
		public bool VerboseOutput;
		public bool bRebootBeforeCopy;
		public bool bNonInteractive;
		public int SleepDelay;
		#endregion

		#region Constructor
		/// <summary>
		/// A null handler is allowed; every Write and WriteLine then does nothing.
		/// </summary>
		public TOCSettings(OutputHandlerDelegate OutputHandler)
		{
			mOutputHandler = OutputHandler;
			Languages = new string[1];
			GameName = "ExampleGame";
			// Replaced below by the default target directory from UnrealControls; NoDest is not
			// assigned here and keeps false.
			TargetBaseDirectory = "UE3-" + System.Environment.MachineName;
			TextureExtensions = null;
			GenericVars = new Dictionary<string, string>();
			GameOptions = new GameSettings();
			DestinationPaths = new List<string>();
			ZipFiles = new List<string>();
			IsoFiles = new List<string>();
			TargetsToSync = new List<string>();
			MergeExistingCRC = false;
			ComputeCRC = false;
			bCaseSensitiveFileSystem = false;
			NoSync = false;
			bInvertedCopy = false;
			VerifyCopy = false;
			Force = false;
			GenerateTOC = true;
			VerboseOutput = false;
			bRebootBeforeCopy = false;
			bNonInteractive = false;
			SleepDelay = 0;

			TargetBaseDirectory = UnrealControls.DefaultTargetDirectory.GetDefaultTargetDirectory();
			// Languages starts as a single entry, "INT".
			Languages[0] = "INT";
		} 
		#endregion

		#region Public methods
		/// <summary>
		/// Compiles the message based on the string parameters and builds the OutputData based on
		/// those parameters with no appended new-line character.
		/// </summary>
		/// <param name="TxtColor"></param>
		/// <param name="Message"></param>
		/// <param name="Parms"></param>
		public void Write(Color TxtColor, String Message, params object[] Parms)
		{
			// Message is always used as a format string, so literal braces in it must be doubled.
			if (mOutputHandler != null)
			{
				mOutputHandler(this, new OutputEventArgs(TxtColor, String.Format(Message, Parms)));
			}
		}


		public void WriteLine(uint TxtColor, string Message)
		{
			if (mOutputHandler != null)
			{
				// The uint is read as ARGB bits, e.g. 0xFFFF0000 gives opaque red; the unchecked
				// cast keeps the bits even when the int is negative.
				Color ShowColor = Color.FromArgb((int)TxtColor);
				mOutputHandler(this, new OutputEventArgs(ShowColor, Message + Environment.NewLine));
			}
		}
		public void WriteLine(Color TxtColor, string Message)
		{
			if (mOutputHandler != null)
			{
				mOutputHandler(this, new OutputEventArgs(TxtColor, Message + Environment.NewLine));
			}
		}

		public void WriteLine(Color TxtColor, String Message, params object[] Parms)
		{
			if (mOutputHandler != null)
			{
				mOutputHandler(this, new OutputEventArgs(TxtColor, String.Format(Message, Parms) + Environment.NewLine));
			}
		}
		#endregion



		#region Private member variables
		/// <summary>
		/// Set once in the constructor; may be null.
		/// </summary>
		OutputHandlerDelegate mOutputHandler;
		#endregion
	};


	public partial class SyncFileSocket
	{
		#region Private helper functions

		/// <summary>
		/// Replaced on each Connect; null until the first Connect creates it.
		/// </summary>
		private Socket mSocket;

		/// <summary>
		/// Only the most recent BeginSend is kept, and every send waits on it first.
		/// </summary>
		private IAsyncResult mLastAsyncSend;

		/// <summary>
		/// Static, so buffers sent on several connections all come from and return to one pool.
		/// </summary>
		static BufferPoolMgr mBufferPoolMgr = new BufferPoolMgr();

		/// <summary>
		/// Completion callback for BeginSend: ends the send and drops this connection's reference,
		/// and whichever completion brings the count to zero returns the buffer.
		/// </summary>
		void OnSend(IAsyncResult Result)
		{
			Buffer buffer = (Buffer)Result.AsyncState;

			SocketError Error;
			mSocket.EndSend(Result, out Error);

			if (buffer.Release() == 0)
			{
				mBufferPoolMgr.ReturnBuffer(buffer);
			}
		}

		/// <summary>
		/// Waits for the last asynchronous send, so that the bytes leave in the order that they are
		/// sent: one send at a time may be under way on a socket.
		/// </summary>
		void WaitForAsyncSend()
		{
			if (mLastAsyncSend != null)
			{
				mLastAsyncSend.AsyncWaitHandle.WaitOne();
			}
		}

		/// <summary>
		/// Initialize the global CRC Table
		/// </summary>
		protected static void InitializeCRCTable()
		{
			const uint CRCPolynomial = 0x04c11db7;
			mCRCTable = new uint[256];
			for (uint DividendIndex = 0; DividendIndex < 256; DividendIndex++)
			{
				// Table-driven, MSB-first CRC-32 with the 0x04C11DB7 polynomial. Example: index 1
				// starts as 0x01000000, shifts left seven times to 0x80000000, and the eighth step
				// shifts out the top bit and XORs in the polynomial, so entry 1 is 0x04C11DB7.
				uint CRC = DividendIndex << 24;
				for (uint Index = 8; Index > 0; Index--)
				{
					if ((CRC & 0x80000000) != 0)
					{
						CRC = (CRC << 1) ^ CRCPolynomial;
					}
					else
					{
						CRC = (CRC << 1);
					}
				}
				mCRCTable[DividendIndex] = CRC;
			}
		}

		/// <summary>
		/// Filled by InitializeCRCTable; CalcCRC needs it built first, which SyncFiles does on each
		/// call.
		/// </summary>
		static uint[] mCRCTable;

		/// <summary>
		/// Adds the first NumBytes bytes of the buffer, from its Offset, to the running CRC.
		/// </summary>
		protected static void CalcCRC(Buffer Bytes, int NumBytes, ref uint CRC)
		{
			for (int Index = 0; Index < NumBytes; Index++)
			{
				// The top byte of the running CRC XOR the next data byte picks the entry that
				// folds that byte in, and the shift drops the old top byte; SyncFiles starts from
				// 0 and applies no final XOR.
				CRC = (CRC << 8) ^ mCRCTable[(CRC >> 24) ^ Bytes[Index]];
			}
		}

		#endregion

		/// <summary>
		/// Connect to the specified socket
		/// </summary>
		/// <param name="Host">Host to connect to</param>
		public bool Connect(string Host, TOCSettings BuildSettings)
		{
			if (Host == null)
			{
				throw new ArgumentNullException("Host");
			}

			try
			{
				// An earlier socket is closed and disposed first, so one object holds at most one
				// connection.
				if (mSocket != null)
				{
					if (mSocket.Connected == true)
					{
						mSocket.Close();
					}
					mSocket.Dispose();
					mSocket = null;
				}
			

				mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				// Fixed TCP port 21408 over IPv4; any failure, such as a refused connection or an
				// unknown host, is written in red and returns false.
				mSocket.Connect(Host, 21408);
			}
			catch (Exception Ex)
			{
				BuildSettings.WriteLine(Color.Red, Ex.ToString());
				return false;
			}
			return true;
		}

		public bool SendBytes(byte[] Bytes)
		{
			if (mSocket == null || mSocket.Connected == false)
			{
				return false;
			}

			// Waits out any pending async send so these bytes follow the data already queued.
			WaitForAsyncSend();
			// Returns false when fewer bytes than the array length were sent.
			if (mSocket.Send(Bytes) != Bytes.Length)
			{
				return false;
			}

			return true;
		}

		public bool SendBytesAsync(Buffer Bytes, int NumBytes)
		{
			if (mSocket == null || mSocket.Connected == false)
			{
				return false;
			}
			WaitForAsyncSend();
			// The buffer itself is the async state, so OnSend can release it; the caller must
			// already hold a reference for this send, as SyncFiles does.
			mLastAsyncSend = mSocket.BeginSend(Bytes.Array, Bytes.Offset, NumBytes, SocketFlags.None, new AsyncCallback(OnSend), Bytes);
			return true;
		}

		public bool SendInt32(Int32 Value)
		{
			// BitConverter uses the machine's byte order; the receiver reads the same four bytes
			// with ReceiveInt32.
			return SendBytes(BitConverter.GetBytes(Value));
		}

		public bool SendUInt32(UInt32 Value)
		{
			return SendBytes(BitConverter.GetBytes(Value));
		}

		public bool SendString(string Value)
		{
			if (Value == null)
			{
				throw new ArgumentNullException("Value");
			}
			// Framing: an Int32 byte count, then the UTF-8 bytes with no terminator; ReceiveString
			// reads this form.
			byte[] StringBytes = System.Text.Encoding.UTF8.GetBytes(Value);
			Int32 Length = StringBytes.Length;

			// Send length
			if (SendBytes(BitConverter.GetBytes(Length)) == false)
			{
				return false;
			}
			// Send actual string
			return SendBytes(StringBytes);
		}

		public bool ReceiveBytes(byte[] Bytes, int NumBytes)
		{
			int TotalReceived = 0;
			if (mSocket == null || mSocket.Connected == false)
			{
				return false;
			}

			// Loops because Receive may return fewer bytes than asked; zero bytes means the peer
			// closed, giving false. A NumBytes of 0 returns true without reading.
			while(TotalReceived < NumBytes)
			{
				int NumReceived = mSocket.Receive(Bytes, TotalReceived, NumBytes - TotalReceived, SocketFlags.None);
				TotalReceived += NumReceived;
				if (NumReceived == 0 || mSocket.Connected == false)
				{
					return false;
				}
			}
			return true;
		}

		public bool ReceiveInt32(ref Int32 OutValue)
		{
			byte[] Bytes = new byte[sizeof(Int32)];
			bool bOK = ReceiveBytes(Bytes, Bytes.Length);
			if (bOK)
			{
				OutValue = BitConverter.ToInt32(Bytes, 0);
			}
			return bOK;
		
		}

		public bool ReceiveString(ref string OutValue)
		{
			// OutValue is only set again on full success, so after any failure it is empty.
			OutValue = string.Empty;

			bool bOK = false;
			byte[] LengthBytes = new byte[sizeof(Int32)];
			bOK = ReceiveBytes(LengthBytes, LengthBytes.Length);
			if (bOK)
			{
				Int32 NumBytes = BitConverter.ToInt32(LengthBytes, 0);
				// A negative length fails at once, before any buffer is sized from it.
				if (NumBytes < 0)
				{
					return false;
				}

				using (MemoryStream StringStream = new MemoryStream())
				{
					// At most 4096 bytes are read at a time; e.g. 10000 bytes arrive as 4096, 4096
					// and 1808.
					byte[] Chunk = new byte[Math.Min(NumBytes, 4096)];
					int Remaining = NumBytes;
					while (bOK && Remaining > 0)
					{
						int ChunkSize = Math.Min(Remaining, Chunk.Length);
						bOK = ReceiveBytes(Chunk, ChunkSize);
						if (bOK)
						{
							StringStream.Write(Chunk, 0, ChunkSize);
							Remaining -= ChunkSize;
						}
					}

					if (bOK)
					{
						// A zero byte is appended before decoding, so the returned string ends
						// with a '\0' character; a length of zero yields just that character.
						StringStream.WriteByte(0);
						OutValue = System.Text.Encoding.UTF8.GetString(StringStream.ToArray());
					}
				}
			}
			return bOK;
		}

		#region Static methods

		/// <summary>
		/// For each file, each connection gets "FILE", the name, the Int32 size, the raw bytes in
		/// pooled chunks and then the CRC of the whole file. With no connections nothing is read.
		/// </summary>
		public static void SyncFiles(List<TOCInfo> TOC, SyncFileSocket[] Connections)
		{
			Buffer buffer = null;
			if (Connections.Length == 0)
			{
				return;
			}

			// Rebuilt on every call, so CalcCRC has a table even if no sync ran before.
			InitializeCRCTable();

			foreach (TOCInfo TOCItem in TOC)
			{
				try
				{
					using (System.IO.FileStream ItemFile = new System.IO.FileStream(TOCItem.FileName, FileMode.Open, FileAccess.Read))
					{
						// The size is taken once and sent before the data; the loop ends when that
						// many bytes are read or when the file ends early.
						int FileSize = (int)ItemFile.Length;

						UInt32 ItemFileCRC = 0;

						foreach (var Connection in Connections)
						{  
							Connection.SendString("FILE");
							Connection.SendString(TOCItem.FileName);
							Connection.SendInt32(FileSize);
						}
						while (FileSize > 0)
						{
							buffer = mBufferPoolMgr.GetBuffer();
							// Fills the buffer's own window, at most buffer.Count bytes from its
							// Offset.
							int NumBytesToSend = ItemFile.Read(buffer.Array, buffer.Offset, buffer.Count);
							if (NumBytesToSend == 0)
							{
								// end of file
								mBufferPoolMgr.ReturnBuffer(buffer);
								break;
							}

							FileSize -= NumBytesToSend;
							CalcCRC(buffer, NumBytesToSend, ref ItemFileCRC);

							// The references are taken before any send starts, so a completion
							// that fires at once cannot drop the count to zero while other
							// connections still need the buffer.
							foreach (SyncFileSocket Connection in Connections)
							{
								buffer.AddRef();
							}
							foreach (SyncFileSocket Connection in Connections)
							{   
								// A send that does not start gets no completion to release its reference.
								if (!Connection.SendBytesAsync(buffer, NumBytesToSend) && buffer.Release() == 0)
								{
									mBufferPoolMgr.ReturnBuffer(buffer);
								}
							}
						}
						foreach (SyncFileSocket Connection in Connections)
						{
							// The CRC follows the data so each receiver can check what it got.
							Connection.SendUInt32(ItemFileCRC);
						}
					}
				}
				catch (Exception Ex)
				{
					// A file that can't be read or sent stops the sync: the receivers would otherwise
					// be left with a partial file and no checksum.
					throw new IOException("Failed to sync " + TOCItem.FileName, Ex);
				}
			}
		}
		#endregion
	}
	#endregion


	#region Public delegates
	public delegate void CrashCallbackDelegate(IntPtr GameNamePtr, IntPtr CallStackPtr, IntPtr MiniDumpLocationPtr);

	public delegate void OutputHandlerDelegate(object sender, OutputEventArgs e);

	/// <summary>
	/// The message arrives as a UTF-16 string pointer and the colour as a raw uint, the same form
	/// TOCSettings.WriteLine(uint, string) takes.
	/// </summary>
	public delegate void WriteLineNativeDelegate(UInt32 TxtColor, [MarshalAs(UnmanagedType.LPWStr)] string Message);
	#endregion

	#region Public enums
	/// <summary>
	/// Flags: All is 15, covering Debug, Release, Shipping and Test.
	/// </summary>
	[Flags]
	public enum CrashReportFilter
	{
		None = 0,
		Release = 2,
		Debug = 1,
		Shipping = 4,
		Test = 8,
		All = Release | Debug | Shipping | Test
	};

	public enum DumpType
	{
		Normal,
		WithFullMemory
	};

	/// <summary>
	/// Each real type is one bit so masks can be combined; values are explicit, so the listed order
	/// (PCConsole 64 before MacOSX 32) does not matter. Mobile is 2944 and All is 4079, which
	/// leaves out Linux (16).
	/// </summary>
	[Flags]
	public enum PlatformType
	{
		None = 0,			// Nothing
		PC = 1,				// PC
		PCServer = 2,		// Win32 server build
		Xbox360 = 4,		// Xbox 360
		PS3 = 8,			// PS3
		Linux = 16,			// Win32 server for Linux
		PCConsole = 64,     // Win32 console runtime
		MacOSX = 32,   // MacOSX
		IPhone = 128,      // IPhone
		NGP = 256,         // NGP
		Android = 512,     // Android
		WiiU = 1024,       // WiiU
		Flash = 2048,      // Flash

		Mobile = IPhone | Android | NGP | Flash,
		All = PC | PCServer | Xbox360 | PS3 | PCConsole | MacOSX | Mobile | WiiU,
	};

	/// <summary>
	/// Values are explicit, so Memory is 4 although it is listed last.
	/// </summary>
	public enum ProfileType
	{
		Invalid = 0,
		Script = 1,			// Script
		GameTick = 2,		// Server
		RenderTick = 3,		// Render
		UE3Stats = 5,		// UE3Stats
		MemLeaks = 6,		// Memory leaks
		FPSCharts = 7,		// FPS charts
		BugIt = 8,			// Bug it
		MiscFile = 9,		// Generic (misc) files
		Network = 10,		// Network messages
		Memory = 4,			// Memory allocations
	};

	public delegate void TTYOutputDelegate(IntPtr Txt);
	
	public enum TargetState
	{
		Unconnected,
		Connected,
		Rebooting,
		Running,
		Crashed,
		Asserted,
		RIP,
	};

	public enum TargetType
	{
		Unknown = 0,
		Remote = 1,
		TestKit = 2,
		DevKit = 3,
		ReviewerKit = 4,
		iOS32 = 5,
		iOS3x = 6,
		iOS40 = 7,
		iOS41 = 8,
	};
	#endregion
};
