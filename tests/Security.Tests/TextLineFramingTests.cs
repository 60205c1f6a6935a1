using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Xunit;

namespace Security.Tests
{
    public class TextLineFramingTests
    {
        private class ChunkCommunication : ICommunication
        {
            private readonly Queue<byte[]> _chunks = new Queue<byte[]>();
            public ChunkCommunication(params string[] chunks)
            {
                foreach (var chunk in chunks) _chunks.Enqueue(Encoding.UTF8.GetBytes(chunk));
            }
            public void Send(byte[] data) { }
            public Task SendAsync(byte[] data) => Task.CompletedTask;
            public byte[] Read(int extraTimeout = 0) => _chunks.Dequeue();
            public Task<byte[]> ReadAsync() => Task.FromResult(_chunks.Dequeue());
            public void Connect(string ipAddress = null) { }
            public void Dispose() { }
        }

        [Fact]
        public void SplitsChunksIntoLinesAndKeepsTheRestForTheNextRead()
        {
            var lines = new TextLineStreamToMessageCommunication(new ChunkCommunication("{\"a\":1}\n{\"b\"", ":2}\n"));

            Assert.Equal("{\"a\":1}", lines.ReadMessage());
            Assert.Equal("{\"b\":2}", lines.ReadMessage());
        }
    }
}
