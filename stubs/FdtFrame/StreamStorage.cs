// Part of the stand-in of the FDT frame application (a host program, not rebuilt here):
// the storage stream in which the frame keeps a DTM's saved data, held in memory.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FdtFrame
{
	public class StreamStorage : UCOMIStream
	{
		MemoryStream m_stream = new MemoryStream();

		public void Read(byte[] pv, int cb, IntPtr pcbRead)
		{
			int read = m_stream.Read(pv, 0, cb);
			if (pcbRead != IntPtr.Zero)
			{
				Marshal.WriteInt32(pcbRead, read);
			}
		}

		public void Write(byte[] pv, int cb, IntPtr pcbWritten)
		{
			m_stream.Write(pv, 0, cb);
			if (pcbWritten != IntPtr.Zero)
			{
				Marshal.WriteInt32(pcbWritten, cb);
			}
		}

		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
		{
			long position = m_stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
			if (plibNewPosition != IntPtr.Zero)
			{
				Marshal.WriteInt64(plibNewPosition, position);
			}
		}

		public void SetSize(long libNewSize) { m_stream.SetLength(libNewSize); }
		public void CopyTo(UCOMIStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
		public void Commit(int grfCommitFlags) { }
		public void Revert() { throw new NotSupportedException(); }
		public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
		public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
		/// <summary>
		/// Stat throws in this stub; a COM IStream fills in the stream's STATSTG.
		/// </summary>
		public void Stat(out STATSTG pstatstg, int grfStatFlag) { throw new NotSupportedException(); }
		public void Clone(out UCOMIStream ppstm) { throw new NotSupportedException(); }
	}
}
