/*
 * Buffers PCM as a queue of byte chunks guarded by an instance lock. PushData appends a copy of
 * each chunk, ReadBytes returns bytes from the front chunk only, and Clear empties the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dalviNo.Models.CameraBack
{
    internal class RoomAudioBuffer
    {
        readonly List<byte[]> m_bufferedPcmChunks;
        readonly int m_maxBufferSize;

        public RoomAudioBuffer(int maxBufferSize = 0x80000/* 512KB */) 
        {
            m_maxBufferSize = maxBufferSize;
            m_bufferedPcmChunks = new List<byte[]>();
        }

        public void PushData(byte[] pcmData)
        {
            lock (this)
            {
                uint bufferedByteCount = 0;
                foreach(var chunk in m_bufferedPcmChunks)
                {
                    bufferedByteCount += (uint)chunk.Length;
                }

                // Sums in UInt64 so the check cannot overflow. For example, with the 524288-byte
                // default, 524000 bytes buffered plus a 288-byte push reaches the cap, so
                // everything older is dropped and only the new chunk remains.
                if (((UInt64)bufferedByteCount + (UInt64)pcmData.Length) >= (UInt64)m_maxBufferSize)
                {
                    m_bufferedPcmChunks.Clear();
                }

                m_bufferedPcmChunks.Add(pcmData.ToArray());
            }
        }

        /// <summary>
        /// Never spans chunks. A front chunk no longer than count is removed and returned whole; a
        /// longer one is split, so a 1000-byte chunk read with count 400 returns 400 bytes and
        /// leaves 600. An empty buffer returns an empty array.
        /// </summary>
        public byte[] ReadBytes(uint count)
        {
            lock (this) 
            {
                if (m_bufferedPcmChunks.Count == 0)
                    return Array.Empty<byte>(); 

                var firstChunk = m_bufferedPcmChunks[0];
                if (firstChunk.Length <= count)
                {
                    m_bufferedPcmChunks.RemoveAt(0);
                    return firstChunk;
                }

                var readData = new byte[count];
                Array.Copy(firstChunk, 0, readData, 0, readData.Length);

                var remainingData = new byte[firstChunk.Length - readData.Length];
                Array.Copy(firstChunk, readData.Length, remainingData, 0, remainingData.Length);

                m_bufferedPcmChunks[0] = remainingData;

                return readData;
            }
        }

        public void Clear()
        {
            lock (this) { m_bufferedPcmChunks.Clear(); }
        }
    }
}
