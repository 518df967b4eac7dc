/*
 * Wraps a Java RandomAccessFile as a .NET Stream, so Android file bytes can be read, written and
 * repositioned through ordinary Stream calls. Both classes open the file in the constructor and
 * hold the handle until Dispose clears it. After that, every member answers 0 or false instead of
 * touching the file. Position, Seek and Length read the Java file pointer and length directly, so
 * no cached position has to be kept in step. AndroidFileStreamOLD has the same shape, but it
 * passes Java read results through unchanged and always issues the Java seek.
 */
using System.IO;
using Java.IO;

namespace Qualenix
{
	internal class AndroidFileStream : Stream
	{
		RandomAccessFile mRandomAccessFile;
		System.IO.FileAccess mFileAccess;

		public AndroidFileStream(string path, System.IO.FileAccess access)
		{
            mFileAccess = access;
            // Any access that includes Write, whether Write or ReadWrite, opens in "rw", which
            // lets Java create a missing file; Read alone opens "r", which needs the file to
            // exist.
            mRandomAccessFile = new RandomAccessFile(path, access.HasFlag(System.IO.FileAccess.Write) ? "rw" : "r");
        }

		public override void Close()
		{
			base.Close();
			// base.Close runs Dispose(true), which already closes and nulls the handle, so this
			// null-conditional call normally finds nothing left to close.
			mRandomAccessFile?.Close();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			mRandomAccessFile?.Dispose();
			// Clearing the field is what makes CanRead, CanWrite and CanSeek turn false and makes
			// Read, Position and Length answer 0 afterwards.
			mRandomAccessFile = null;
		}

		public override int Read(byte[] array, int offset, int count)
		{
			int rtn = 0;
			if (mRandomAccessFile != null)
			{
				// Java answers -1 at the end of the file, where a .NET stream answers 0.
				rtn = System.Math.Max(0, mRandomAccessFile.Read(array, offset, count));
			}
			return rtn;
		}

        public override async System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
        {
			// Applies the same mapping of -1 to 0 as Read, on the async path.
			return System.Math.Max(0, await mRandomAccessFile?.ReadAsync(buffer, offset, count));
        }

		public override System.Threading.Tasks.Task WriteAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
		{
			return mRandomAccessFile?.WriteAsync(buffer, offset, count);
		}

		public override void Write(byte[] array, int offset, int count)
		{
			mRandomAccessFile?.Write(array, offset, count);
		}

		public override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			long rtn = 0;

			if (mRandomAccessFile != null)
			{
				long vNewPos = 0;
				long vCurPos = mRandomAccessFile.FilePointer;

				// An origin outside the three enum values leaves vNewPos at 0, so the stream moves
				// to the start.
				if (origin == SeekOrigin.Begin)
				{
					vNewPos = offset;
				}
				else if (origin == SeekOrigin.End)
				{
					// Example: with length 100 and offset -10 the target is 90, and the value
					// returned is the pointer Java reports after seeking.
					vNewPos = mRandomAccessFile.Length() + offset;
				}
				else if (origin == SeekOrigin.Current)
				{
					vNewPos = vCurPos + offset;
				}

                // The Java seek is skipped when the target equals the current pointer; for
                // example, Seek(0, Current) at position 40 returns 40 without moving.
                if (vNewPos != vCurPos)
                {
                    mRandomAccessFile.Seek(vNewPos);
                    vCurPos = mRandomAccessFile.FilePointer;
                }

                rtn = vCurPos;

			}

			return rtn;
		}

		public override void Flush()
		{
		}

		public override void SetLength(long value)
		{
			mRandomAccessFile?.SetLength(value);
		}

		public override long Position
		{
			get
			{
				if (mRandomAccessFile == null)
				{
					return 0;
				}

				return mRandomAccessFile.FilePointer;
			}
			set
			{
				// Assigning Position goes through Seek, so it gets the same shortcut when the
				// value equals the current pointer.
				Seek(value, SeekOrigin.Begin);
			}
		}

		public override long Length
		{
			get
			{
				if (mRandomAccessFile == null)
				{
					return 0;
				}

				return mRandomAccessFile.Length();
			}
		}

		public override bool CanRead
		{
			get
			{
				return mRandomAccessFile != null && this.mFileAccess.HasFlag(System.IO.FileAccess.Read);
			}
		}

		public override bool CanWrite
		{
			get
			{
				return mRandomAccessFile != null && this.mFileAccess.HasFlag(System.IO.FileAccess.Write);
			}
		}

		public override bool CanSeek
		{
			get
			{
				return mRandomAccessFile != null;
			}
		}
	}

	internal class AndroidFileStreamOLD : Stream
	{
		RandomAccessFile mRandomAccessFile;
		System.IO.FileAccess mFileAccess;

		public AndroidFileStreamOLD(string path, System.IO.FileAccess access)
		{
			mFileAccess = access;
			mRandomAccessFile = new RandomAccessFile(path, access.HasFlag(System.IO.FileAccess.Write) ? "rw" : "r");
		}

		public override void Close()
		{
			base.Close();
			mRandomAccessFile?.Close();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			mRandomAccessFile?.Dispose();
			mRandomAccessFile = null;
		}

		public override int Read(byte[] array, int offset, int count)
		{
			int rtn = 0;
			if (mRandomAccessFile != null)
			{
				// Unlike AndroidFileStream.Read, this returns Java's -1 end-of-file answer as is.
				rtn = mRandomAccessFile.Read(array, offset, count);
			}
			return rtn;
		}

		public override void Write(byte[] array, int offset, int count)
		{
			if (mRandomAccessFile != null)
			{
				mRandomAccessFile.Write(array, offset, count);
			}
		}

		public override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			long rtn = 0;

			if (mRandomAccessFile != null)
			{
				long vNewPos = 0;
				if (origin == SeekOrigin.Begin)
				{
					vNewPos = offset;
				}
				else if (origin == SeekOrigin.End)
				{
					vNewPos = mRandomAccessFile.Length() + offset;
				}
				else if (origin == SeekOrigin.Current)
				{
					vNewPos = mRandomAccessFile.FilePointer + offset;
				}
				mRandomAccessFile.Seek(vNewPos);
				rtn = mRandomAccessFile.FilePointer;
			}

			return rtn;
		}

		public override void Flush()
		{
		}

		public override void SetLength(long value)
		{
			mRandomAccessFile?.SetLength(value);
		}

		public override long Position
		{
			get
			{
				if (mRandomAccessFile == null)
				{
					return 0;
				}

				return mRandomAccessFile.FilePointer;
			}
			set
			{
				Seek(value, SeekOrigin.Begin);
			}
		}

		public override long Length
		{
			get
			{
				if (mRandomAccessFile == null)
				{
					return 0;
				}

				return mRandomAccessFile.Length();
			}
		}

		public override bool CanRead
		{
			get
			{
				return mRandomAccessFile != null && this.mFileAccess.HasFlag(System.IO.FileAccess.Read);
			}
		}

		public override bool CanWrite
		{
			get
			{
				return mRandomAccessFile != null && this.mFileAccess.HasFlag(System.IO.FileAccess.Write);
			}
		}

		public override bool CanSeek
		{
			get
			{
				return mRandomAccessFile != null;
			}
		}
	}
}
