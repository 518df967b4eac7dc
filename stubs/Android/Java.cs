// Stand-in for the Java.Lang, Java.IO and Java.Nio.Channels bindings of Mono.Android: Java objects and
// exceptions, files and streams over System.IO, and Runtime.Exec over System.Diagnostics.Process (the
// machine's own programs, e.g. sh and su). Reads return -1 at the end of a file, as Java's do.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
            // Nothing is released here; Mono.Android's Dispose also frees the JNI reference to the
            // Java peer.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class Throwable : System.Exception
    {
        public Throwable()
        {
        }

        public Throwable(string message) : base(message)
        {
        }
    }

    public class Exception : Throwable
    {
        public Exception()
        {
        }

        public Exception(string message) : base(message)
        {
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public class UnsupportedOperationException : RuntimeException
    {
        public UnsupportedOperationException(string message) : base(message)
        {
        }
    }

    public static class JavaSystem
    {
        /// <summary>The system properties a Dalvik VM has; null for any other, as Java answers.</summary>
        public static string GetProperty(string key)
        {
            // Java throws NullPointerException for a null key and IllegalArgumentException for an
            // empty one, and Android also defines keys such as file.separator; here all of these
            // give null.
            switch (key)
            {
                case "http.agent":
                    return $"Dalvik/2.1.0 (Linux; U; Android {Android.OS.Build.VERSION.Release}; {Android.OS.Build.Model} Build/{Android.OS.Build.Id})";
                case "os.name":
                    return "Linux";
                case "line.separator":
                    return "\n";
                default:
                    return null;
            }
        }
    }

    public class Runtime : Object
    {
        static readonly Runtime sRuntime = new Runtime();

        public static Runtime GetRuntime()
        {
            return sRuntime;
        }

        /// <summary>Splits the command at white space, as Java does, and starts it without a shell.</summary>
        public Process Exec(string command)
        {
            // Java splits only at space, tab, \n, \r and form feed, while a null separator array
            // splits at any Unicode white space; a blank command throws IndexOutOfRangeException
            // at vArgs[0], where Java throws IllegalArgumentException.
            string[] vArgs = command.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var vInfo = new System.Diagnostics.ProcessStartInfo(vArgs[0])
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            for (int i = 1; i < vArgs.Length; i++)
            {
                vInfo.ArgumentList.Add(vArgs[i]);
            }
            try
            {
                return new Process(System.Diagnostics.Process.Start(vInfo));
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                throw new Java.IO.IOException($"Cannot run program \"{vArgs[0]}\": {ex.Message}");
            }
        }
    }

    public class Process : Object
    {
        readonly System.Diagnostics.Process mProcess;

        internal Process(System.Diagnostics.Process pProcess)
        {
            mProcess = pProcess;
            InputStream = new PipeInputStream(pProcess.StandardOutput.BaseStream);
            ErrorStream = new PipeInputStream(pProcess.StandardError.BaseStream);
            OutputStream = pProcess.StandardInput.BaseStream;
        }

        public System.IO.Stream InputStream { get; }
        public System.IO.Stream ErrorStream { get; }
        public System.IO.Stream OutputStream { get; }

        /// <summary>Closing the program's input ends a shell; its handle is then let go.</summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Mono.Android's Dispose only drops the Java reference and leaves the program's
                // input open.
                OutputStream.Dispose();
            }
            catch (System.IO.IOException)
            {
            }
            mProcess.Dispose();
        }
    }

    /// <summary>
    /// A program's output pipe, read ahead by a thread so that what is already there can be told
    /// (Java's available(), on which BufferedReader.ready() rests).
    /// </summary>
    sealed class PipeInputStream : System.IO.Stream
    {
        readonly Queue<byte> mBytes = new Queue<byte>();
        bool mEnded;

        public PipeInputStream(System.IO.Stream pSource)
        {
            var vThread = new System.Threading.Thread(() =>
            {
                byte[] vBuffer = new byte[4096];
                int n;
                try
                {
                    while ((n = pSource.Read(vBuffer, 0, vBuffer.Length)) > 0)
                    {
                        lock (mBytes)
                        {
                            for (int i = 0; i < n; i++)
                            {
                                mBytes.Enqueue(vBuffer[i]);
                            }
                            System.Threading.Monitor.PulseAll(mBytes);
                        }
                    }
                }
                catch (System.Exception)
                {
                }
                lock (mBytes)
                {
                    mEnded = true;
                    System.Threading.Monitor.PulseAll(mBytes);
                }
            });
            vThread.IsBackground = true;
            vThread.Start();
        }

        public int Available
        {
            get
            {
                lock (mBytes)
                {
                    return mBytes.Count;
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (mBytes)
            {
                while (mBytes.Count == 0 && !mEnded)
                {
                    System.Threading.Monitor.Wait(mBytes);
                }
                int n = 0;
                while (n < count && mBytes.Count > 0)
                {
                    buffer[offset + n++] = mBytes.Dequeue();
                }
                return n;
            }
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message)
        {
        }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message)
        {
        }
    }

    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            // Java's File also collapses repeated slashes, turning "a//b" into "a/b"; here only
            // trailing slashes are removed.
            Path = path.Length > 1 ? path.TrimEnd('/') : path;
        }

        public string Path { get; }
        /// <summary>
        /// GetFullPath resolves "." and "..", so "x/../y" ends in "/y", while Java's
        /// getAbsolutePath only prefixes the working directory and keeps "x/../y".
        /// </summary>
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public string Name => System.IO.Path.GetFileName(Path);

        public override string ToString()
        {
            return Path;
        }
    }

    /// <summary>Opens a file as Java does, throwing FileNotFoundException where Java would.</summary>
    static class Files
    {
        public static System.IO.FileStream Open(string pPath, System.IO.FileMode pMode, System.IO.FileAccess pAccess)
        {
            try
            {
                return new System.IO.FileStream(pPath, pMode, pAccess, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                throw new FileNotFoundException($"{pPath}: open failed: {ex.Message}");
            }
        }

        public static int JavaRead(System.IO.Stream pStream, byte[] pBuffer, int pOffset, int pCount)
        {
            if (pCount == 0)
            {
                return 0;
            }
            int n = pStream.Read(pBuffer, pOffset, pCount);
            return n == 0 ? -1 : n;
        }
    }

    public abstract class InputStream : Java.Lang.Object
    {
        public abstract int Read(byte[] b, int off, int len);

        public virtual void Close()
        {
        }
    }

    public abstract class OutputStream : Java.Lang.Object
    {
        public abstract void Write(byte[] b, int off, int len);

        public virtual void Flush()
        {
        }

        public virtual void Close()
        {
        }
    }

    public class FileInputStream : InputStream
    {
        readonly System.IO.FileStream mStream;

        internal FileInputStream(System.IO.FileStream pStream)
        {
            mStream = pStream;
            Channel = new Java.Nio.Channels.FileChannel(pStream);
        }

        public Java.Nio.Channels.FileChannel Channel { get; }

        public override int Read(byte[] b, int off, int len)
        {
            return Files.JavaRead(mStream, b, off, len);
        }

        public override void Close()
        {
            mStream.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            mStream.Dispose();
        }
    }

    public class FileOutputStream : OutputStream
    {
        readonly System.IO.FileStream mStream;

        internal FileOutputStream(System.IO.FileStream pStream)
        {
            mStream = pStream;
            Channel = new Java.Nio.Channels.FileChannel(pStream);
        }

        public Java.Nio.Channels.FileChannel Channel { get; }

        public override void Write(byte[] b, int off, int len)
        {
            mStream.Write(b, off, len);
        }

        public override void Flush()
        {
            mStream.Flush();
        }

        public override void Close()
        {
            mStream.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            mStream.Dispose();
        }
    }

    public class RandomAccessFile : Java.Lang.Object
    {
        readonly System.IO.FileStream mStream;

        /// <summary>Mode "r" needs the file; "rw" (and "rws", "rwd") creates it.</summary>
        public RandomAccessFile(string name, string mode)
        {
            // Java rejects modes other than r, rw, rws and rwd with IllegalArgumentException and
            // makes rws and rwd write each change through to storage; here any mode starting with
            // rw is plain read-write and any other is read-only.
            bool vWrite = mode.StartsWith("rw");
            mStream = Files.Open(name, vWrite ? System.IO.FileMode.OpenOrCreate : System.IO.FileMode.Open,
                vWrite ? System.IO.FileAccess.ReadWrite : System.IO.FileAccess.Read);
        }

        public long FilePointer => mStream.Position;

        public long Length()
        {
            return mStream.Length;
        }

        public void Seek(long pos)
        {
            mStream.Position = pos;
        }

        public void SetLength(long newLength)
        {
            mStream.SetLength(newLength);
        }

        public int Read(byte[] b, int off, int len)
        {
            return Files.JavaRead(mStream, b, off, len);
        }

        public void Write(byte[] b, int off, int len)
        {
            mStream.Write(b, off, len);
        }

        public Task<int> ReadAsync(byte[] b, int off, int len)
        {
            return Task.Run(() => Read(b, off, len));
        }

        public Task WriteAsync(byte[] b, int off, int len)
        {
            return Task.Run(() => Write(b, off, len));
        }

        public void Close()
        {
            mStream.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            mStream.Dispose();
        }
    }

    public abstract class Reader : Java.Lang.Object
    {
        /// <summary>The next character, or -1 at the end.</summary>
        internal abstract int ReadChar();

        public abstract bool Ready();
    }

    public class InputStreamReader : Reader
    {
        readonly System.IO.Stream mStream;
        readonly Decoder mDecoder;
        readonly Queue<char> mChars = new Queue<char>();

        public InputStreamReader(System.IO.Stream @in, string charsetName)
        {
            mStream = @in;
            mDecoder = Encoding.GetEncoding(charsetName).GetDecoder();
        }

        /// <summary>Reads byte by byte, so no byte past the character is taken from the stream.</summary>
        internal override int ReadChar()
        {
            byte[] vByte = new byte[1];
            char[] vChars = new char[2];
            while (mChars.Count == 0)
            {
                if (mStream.Read(vByte, 0, 1) <= 0)
                {
                    return -1;
                }
                int n = mDecoder.GetChars(vByte, 0, 1, vChars, 0);
                for (int i = 0; i < n; i++)
                {
                    mChars.Enqueue(vChars[i]);
                }
            }
            return mChars.Dequeue();
        }

        public override bool Ready()
        {
            if (mChars.Count > 0)
            {
                return true;
            }
            if (mStream is Java.Lang.PipeInputStream vPipe)
            {
                return vPipe.Available > 0;
            }
            return mStream.CanSeek && mStream.Position < mStream.Length;
        }

        protected override void Dispose(bool disposing)
        {
            mStream.Dispose();
        }
    }

    public class BufferedReader : Reader
    {
        readonly Reader mIn;

        public BufferedReader(Reader @in)
        {
            mIn = @in;
        }

        internal override int ReadChar()
        {
            return mIn.ReadChar();
        }

        public override bool Ready()
        {
            return mIn.Ready();
        }

        /// <summary>A line without its end (\n, \r or \r\n); null at the end of the stream.</summary>
        public string ReadLine()
        {
            var vLine = new StringBuilder();
            int c;
            while ((c = mIn.ReadChar()) >= 0)
            {
                // Java also ends a line at a lone \r, giving "a" then "b" for "a\rb\n"; here each
                // \r is dropped and the same input gives the single line "ab".
                if (c == '\n')
                {
                    return vLine.ToString();
                }
                if (c != '\r')
                {
                    vLine.Append((char)c);
                }
            }
            return c < 0 && vLine.Length == 0 ? null : vLine.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            mIn.Dispose();
        }
    }

    public abstract class Writer : Java.Lang.Object
    {
        public abstract void Write(string str);

        public abstract void Flush();
    }

    public class OutputStreamWriter : Writer
    {
        readonly System.IO.Stream mStream;
        readonly Encoding mEncoding;

        public OutputStreamWriter(System.IO.Stream @out, string charsetName)
        {
            mStream = @out;
            mEncoding = Encoding.GetEncoding(charsetName);
        }

        public override void Write(string str)
        {
            byte[] vBytes = mEncoding.GetBytes(str);
            mStream.Write(vBytes, 0, vBytes.Length);
        }

        public override void Flush()
        {
            mStream.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            mStream.Dispose();
        }
    }

    public class BufferedWriter : Writer
    {
        readonly Writer mOut;
        readonly StringBuilder mBuffer = new StringBuilder();

        public BufferedWriter(Writer @out)
        {
            mOut = @out;
        }

        public override void Write(string str)
        {
            // Java's BufferedWriter passes text on once its 8192-char buffer fills; here the text
            // grows without limit until Flush or Dispose.
            mBuffer.Append(str);
        }

        public override void Flush()
        {
            mOut.Write(mBuffer.ToString());
            mBuffer.Clear();
            mOut.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                Flush();
                mOut.Dispose();
            }
            catch (System.IO.IOException)
            {
            }
        }
    }
}

namespace Java.Nio.Channels
{
    public class FileChannel : Java.Lang.Object
    {
        readonly System.IO.FileStream mStream;

        internal FileChannel(System.IO.FileStream pStream)
        {
            mStream = pStream;
        }

        public long Position()
        {
            return mStream.Position;
        }

        public FileChannel Position(long newPosition)
        {
            mStream.Position = newPosition;
            return this;
        }

        /// <summary>Cuts the file to size when it is longer (a longer size changes nothing); a position past size moves to size.</summary>
        public FileChannel Truncate(long size)
        {
            // On a read-only stream SetLength throws NotSupportedException, where Java throws
            // NonWritableChannelException; a negative size throws ArgumentOutOfRangeException here
            // and IllegalArgumentException in Java.
            if (size < mStream.Length)
            {
                mStream.SetLength(size);
            }
            if (mStream.Position > size)
            {
                mStream.Position = size;
            }
            return this;
        }
    }
}
