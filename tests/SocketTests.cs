/*
 * Tests SyncFileSocket against a loopback TcpListener on port 21408 that plays the part of a
 * target. The tests cover the CRC it computes, the framing of the files it streams to every
 * connection, the error when no one listens, and the values it receives. CRCProbe subclasses
 * SyncFileSocket to call its CRC helpers directly. Connect pairs each client with the socket the
 * listener accepts, so a test can read what a client sends and send it data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ConsoleInterface.Tests
{
	public class SocketTests : RootTest
	{
		class CRCProbe : SyncFileSocket
		{
			/// <summary>
			/// ChunkSize must fit in one 2048-byte pool slice, or BlockCopy writes past the slice.
			/// </summary>
			public static uint CRC(byte[] Data, int ChunkSize)
			{
				// The table must be built before CalcCRC is used.
				InitializeCRCTable();
				BufferPoolMgr Mgr = new BufferPoolMgr();
				uint Result = 0;
				// Each chunk gets a fresh slice, and Result carries the running value from one
				// chunk into the next, as a streamed file would.
				for (int Start = 0; Start < Data.Length; Start += ChunkSize)
				{
					Buffer Bytes = Mgr.GetBuffer();
					// The last chunk may be short: for 9 bytes in chunks of 4, the counts are 4, 4
					// and 1.
					int Count = Math.Min(ChunkSize, Data.Length - Start);
					System.Buffer.BlockCopy(Data, Start, Bytes.Array, Bytes.Offset, Count);
					CalcCRC(Bytes, Count, ref Result);
				}
				return Result;
			}
		}

		[Fact]
		public void CalcCRCGivesTheCheckValueAndCarriesOverChunks()
		{
			Assert.Equal(0x89A1897Fu, CRCProbe.CRC(Encoding.ASCII.GetBytes("123456789"), 9));
			// The same 9 bytes split 4, 4, 1 give the same value, so the running CRC doesn't
			// depend on chunk size.
			Assert.Equal(0x89A1897Fu, CRCProbe.CRC(Encoding.ASCII.GetBytes("123456789"), 4));
		}

		static Socket[] Connect(TcpListener Listener, SyncFileSocket[] Clients)
		{
			Socket[] Peers = new Socket[Clients.Length];
			for (int Index = 0; Index < Clients.Length; Index++)
			{
				// The client connects first, then AcceptSocket takes the queued connection as its
				// peer.
				Assert.True(Clients[Index].Connect("127.0.0.1", NewSettings()));
				Peers[Index] = Listener.AcceptSocket();
				// A ten-second timeout keeps a stalled read from hanging the test.
				Peers[Index].ReceiveTimeout = 10000;
			}
			return Peers;
		}

		[Fact]
		public void SyncFilesStreamsEachFileInOrderToEveryConnection()
		{
			// Two million random bytes span many 2048-byte chunks, so the send loop and the CRC
			// carry-over are exercised.
			byte[] Big = new byte[2000000];
			new Random(1).NextBytes(Big);
			WriteGameFile("Stream/check.txt", "123456789");
			File.WriteAllBytes(Path.Combine(Game, "Stream", "big.bin"), Big);
			Dictionary<string, byte[]> Sent = new Dictionary<string, byte[]>
			{
				{ @"..\ExampleGame\Stream\big.bin", Big },
				{ @"..\ExampleGame\Stream\check.txt", Encoding.ASCII.GetBytes("123456789") },
			};
			List<TOCInfo> TOC = new List<TOCInfo>();
			int Expected = 0;
			foreach (string Name in Sent.Keys)
			{
				TOC.Add(new TOCInfo(Name, "0", DateTime.UtcNow, 0, 0, null));
				// Each frame holds five 4-byte fields (tag length, tag, name length, data length,
				// CRC), which makes 20 bytes, plus the name and the data: for check.txt that is 20
				// + 31 + 9 = 60.
				Expected += 20 + Name.Length + Sent[Name].Length;
			}
			TcpListener Listener = new TcpListener(IPAddress.Loopback, 21408);
			Listener.Start();
			try
			{
				SyncFileSocket[] Clients = { new SyncFileSocket(), new SyncFileSocket() };
				Socket[] Peers = Connect(Listener, Clients);
				// Each listener reads while the files are sent, as a target does.
				MemoryStream[] Received = { new MemoryStream(), new MemoryStream() };
				Thread[] Readers = new Thread[Peers.Length];
				for (int Index = 0; Index < Peers.Length; Index++)
				{
					Socket Peer = Peers[Index];
					MemoryStream Into = Received[Index];
					Readers[Index] = new Thread(() =>
					{
						byte[] Chunk = new byte[65536];
						int Count = 1;
						// A reader stops at the expected byte count or when a receive returns 0.
						while (Into.Length < Expected && Count > 0)
						{
							try
							{
								Count = Peer.Receive(Chunk);
							}
							catch (SocketException)
							{
								// A timeout ends the loop instead of killing the thread, and the
								// assertions below then report the shortfall.
								Count = 0;
							}
							Into.Write(Chunk, 0, Count);
						}
					});
					Readers[Index].Start();
				}

				// Both readers are already draining, so SyncFiles can't block on a full send
				// buffer.
				SyncFileSocket.SyncFiles(TOC, Clients);

				foreach (Thread Reader in Readers)
				{
					Reader.Join();
				}
				foreach (MemoryStream Stream in Received)
				{
					BinaryReader Reader = new BinaryReader(new MemoryStream(Stream.ToArray()));
					foreach (KeyValuePair<string, byte[]> File in Sent)
					{
						// The reader walks Sent in the order the TOC was built from it, since
						// files arrive in TOC order.
						Assert.Equal("FILE", Encoding.UTF8.GetString(Reader.ReadBytes(Reader.ReadInt32())));
						Assert.Equal(File.Key, Encoding.UTF8.GetString(Reader.ReadBytes(Reader.ReadInt32())));
						Assert.Equal(File.Value.Length, Reader.ReadInt32());
						Assert.Equal(File.Value, Reader.ReadBytes(File.Value.Length));
						// The trailing CRC matches the one computed over 2048-byte chunks.
						Assert.Equal(CRCProbe.CRC(File.Value, 2048), Reader.ReadUInt32());
					}
				}

				// A file that can't be read stops the sync with an error that names it.
				TOC = new List<TOCInfo> { new TOCInfo(@"..\ExampleGame\Stream\none.bin", "0", DateTime.UtcNow, 0, 0, null) };
				// The same open clients are reused for this second call.
				IOException Error = Assert.Throws<IOException>(() => SyncFileSocket.SyncFiles(TOC, Clients));
				Assert.Contains("none.bin", Error.Message);
			}
			finally
			{
				Listener.Stop();
			}
		}

		[Fact]
		public void ConnectWithNoListenerFailsAndSaysWhyInRed()
		{
			TOCSettings Settings = NewSettings();
			// No listener is started here, so the connection is refused and the reason is written
			// in red.
			Assert.False(new SyncFileSocket().Connect("127.0.0.1", Settings));
			Assert.Equal(Color.Red, Output[0].TextColor);
			Assert.Contains("SocketException", Output[0].Message);
		}

		[Fact]
		public void ReceiveReadsWhatThePeerSendsAndRejectsANegativeLength()
		{
			TcpListener Listener = new TcpListener(IPAddress.Loopback, 21408);
			Listener.Start();
			try
			{
				SyncFileSocket Client = new SyncFileSocket();
				Socket Peer = Connect(Listener, new[] { Client })[0];
				byte[] Text = Encoding.UTF8.GetBytes("héllo");
				// BitConverter writes the ints in this machine's byte order, which ReceiveInt32
				// reads back.
				Peer.Send(BitConverter.GetBytes(42));
				Peer.Send(BitConverter.GetBytes(Text.Length));
				Peer.Send(Text);
				Peer.Send(BitConverter.GetBytes(-1));

				int Value = 0;
				string Received = null;
				Assert.True(Client.ReceiveInt32(ref Value));
				Assert.Equal(42, Value);
				Assert.True(Client.ReceiveString(ref Received));
				// The string comes back with a trailing NUL.
				Assert.Equal("héllo\0", Received);
				// A length of -1 makes ReceiveString return false.
				Assert.False(Client.ReceiveString(ref Received));
			}
			finally
			{
				Listener.Stop();
			}
		}
	}
}
