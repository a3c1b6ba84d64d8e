/*
 * Hands out fixed 2048-byte slices carved from large shared arrays and takes them back. Each
 * BufferPool owns one 2 MiB array split into 1024 slices kept on a locked stack. BufferPoolMgr
 * searches its pools in order and, when every pool is empty, adds a new pool and takes from it, so
 * getting a buffer grows memory rather than failing. Returns are routed by comparing the slice's
 * backing array with each pool's array.
 */
using System;
using System.Collections.Generic;

namespace ConsoleInterface
{
	public class BufferPool
	{
		private byte[] mBuffer;
		private Stack<Buffer> mBufferPool;
		public BufferPool()
		{
			mBuffer = new byte[2048 * 1024];
			mBufferPool = new Stack<Buffer>();
			// Steps of 2048 up to 2097152 give 1024 slices at offsets 0, 2048, ..., 2095104.
			for (int i = 0; i < (2048 * 1024); i += 2048)
			{
				ArraySegment<byte> TempBuffer = new ArraySegment<byte>(mBuffer, i, 2048);
				mBufferPool.Push(new Buffer(this, TempBuffer));
			}
		}

		/// <summary>
		/// Returns false with OutBuffer null when all 1024 slices are out; it never allocates.
		/// </summary>
		public bool TryGetBuffer(ref Buffer OutBuffer)
		{
			bool Result = false;
			OutBuffer = null;
			lock (mBufferPool)
			{
				if (mBufferPool.Count > 0)
				{
					OutBuffer = mBufferPool.Pop();
					Result = true;
				}
			}
			return Result;
		}
		public void ReturnBuffer(Buffer Buf)
		{
			// Ownership is decided by identity of the backing array; a slice from another pool
			// throws.
			if (Buf.Array == mBuffer)
			{
				lock (mBufferPool)
				{
					mBufferPool.Push(Buf);
				}
			}
			else
			{
				throw new ArgumentException("Buf");
			}
		}
		public bool OwnsBuffer(Buffer Buf)
		{
			return (Buf.Array == mBuffer);
		}
	}
	
	public class BufferPoolMgr
	{
		List<BufferPool> mBufferPools = new List<BufferPool>();

		public BufferPoolMgr()
		{
			mBufferPools.Add(new BufferPool());
		}
		public Buffer GetBuffer()
		{
			Buffer Result = null;
			lock (mBufferPools)
			{
				bool bGotBuffer = false;
				for (int i = 0; i < mBufferPools.Count; i++)
				{
					if (mBufferPools[i].TryGetBuffer(ref Result))
					{
						bGotBuffer = true;
						break;
					}
				}
				if (!bGotBuffer)
				{
					BufferPool NewPool = new BufferPool();
					mBufferPools.Add(NewPool);
					NewPool.TryGetBuffer(ref Result);
				}
			}
			return Result;
		}
		public void ReturnBuffer(Buffer Buf)
		{
			lock (mBufferPools)
			{
				for (int i = 0; i < mBufferPools.Count; i++)
				{
					if (mBufferPools[i].OwnsBuffer(Buf))
					{
						mBufferPools[i].ReturnBuffer(Buf);
						break;
					}
				}
			}
		}
	}
}
