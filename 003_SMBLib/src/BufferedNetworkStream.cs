/*
 * Gathers outgoing writes in memory and sends them to the socket as one base write when the buffer
 * fills or Flush is called. Reads pass straight through to NetworkStream.
 */
namespace SMBLib
{
    internal class
    BufferedNetworkStream : System.Net.Sockets.NetworkStream
    {
        private System.Net.Sockets.Socket socket;
        private System.IO.MemoryStream writeBuffer = new System.IO.MemoryStream(0x10000);

        public BufferedNetworkStream(System.Net.Sockets.Socket socket, bool ownsSocket) : base(socket, ownsSocket) { this.socket = socket; }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count > this.writeBuffer.Capacity)
            {
                // Sending pending bytes first keeps them ahead of this larger direct write.
                Flush();
                base.Write(buffer, offset, count);
                return;
            }

            this.writeBuffer.Write(buffer, offset, count);

            if (this.writeBuffer.Length >= this.writeBuffer.Capacity)
                Flush();
        }

        public override void Flush()
        {
            if (this.writeBuffer.Length > 0)
            {
                var segment = default(System.ArraySegment<byte>);
                if (this.writeBuffer.TryGetBuffer(out segment))
                    base.Write(segment.Array, 0, (int)this.writeBuffer.Length);
                // SetLength(0) empties the buffer but keeps its allocated capacity for reuse.
                this.writeBuffer.SetLength(0);
            }
        }
    }
}
