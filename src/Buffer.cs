/*
 * Wraps one slice of a pool's shared byte array, exposing its array, offset and count, an indexer
 * relative to the slice start, and an implicit conversion to ArraySegment<byte>. It also keeps a
 * thread-safe reference count.
 */
using System;
using System.Threading;

namespace ConsoleInterface
{
	public class Buffer
	{
		private BufferPool mOwner;
		private ArraySegment<byte> mBuffer;
		private int mRefCount;
		internal Buffer(BufferPool Owner, ArraySegment<byte> Buf)
		{
			if (Owner == null)
			{
				throw new ArgumentNullException("Owner");
			}
			mOwner = Owner;
			mBuffer = Buf;
		}
		public byte[] Array
		{
			get
			{
				return mBuffer.Array;
			}
		}
		public int Offset
		{
			get
			{
				return mBuffer.Offset;
			}
		}
		public int Count
		{
			get
			{
				return mBuffer.Count;
			}
		}
		public byte this[int Index]
		{
			get
			{
				// Index is relative to the slice: with Offset 4096, index 3 reads array element
				// 4099.
				return mBuffer.Array[(mBuffer.Offset + Index)];
			}
		}
		public static implicit operator ArraySegment<byte>(Buffer Value)
		{
			return Value.mBuffer;
		}
		public int AddRef()
		{
			// Returns the updated count; Interlocked keeps concurrent callers from losing updates.
			return Interlocked.Increment(ref this.mRefCount);
		}
		public int Release()
		{
			return Interlocked.Decrement(ref this.mRefCount);
		}
	}
}
