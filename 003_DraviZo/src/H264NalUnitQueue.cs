/*
 * Turns RFC 6184 packet payloads into whole H.264 NAL units and holds them in a lock-guarded FIFO
 * for a consumer. Assemble removes any Annex B start code and reads the type from the first byte.
 * It then enqueues the payload as-is, splits a STAP-A aggregate into its units, or joins FU-A
 * fragments in m_nalBuffer across calls, so fragments must arrive in packet order. Each finished
 * unit goes through Enqueue, where a second SPS drops everything queued before it.
 */
namespace DraviZo
{
    public class H264NalUnitQueue
    {
        readonly Queue<H264NalUnit> m_queue = new Queue<H264NalUnit>();
        readonly object m_lock = new object();
        readonly List<byte> m_nalBuffer = new List<byte>();

        public void Enqueue(H264NalUnit nalUnit)
        {
            lock (m_lock)
            {
                // Only an SPS can trigger a reset, and only when one is already queued: with [SPS,
                // PPS, IDR] waiting, a new SPS clears those three and the queue becomes [SPS]. The
                // first SPS into a queue without one clears nothing.
                if (nalUnit.Type == H264NalUnitType.SPS)
                {
                     if (m_queue.Any(unit => unit.Type == H264NalUnitType.SPS))
                     {
                        AppLogger.Info($"Clean old NAL units on new key frame ({m_queue.Count} units)");

                        // Remove all old units
                        m_queue.Clear();
                     }
                }

                m_queue.Enqueue(nalUnit);
            }
        }

        public H264NalUnit? Dequeue()
        {
            lock (m_lock)
            {
                // An empty queue yields null instead of an exception.
                return m_queue.Count > 0 ? m_queue.Dequeue() : null;
            }
        }

        public void Clear()
        {
            lock (m_lock)
            {
                m_queue.Clear();
            }
        }

        public void Assemble(byte[] payload)
        {
            // Strip Annex B start code if present (3 or 4 bytes)
            if (payload.Length > 4)
            {
                // The 4-byte form is tested first, and the length guard means a payload of 4 bytes
                // or fewer keeps any start code.
                if (payload[0] == 0 && payload[1] == 0 && payload[2] == 0 && payload[3] == 1)
                {
                    payload = payload.AsSpan(4).ToArray();
                }
                else if (payload[0] == 0 && payload[1] == 0 && payload[2] == 1)
                {
                    payload = payload.AsSpan(3).ToArray();
                }
            }

            // Basic sanity check
            if (payload.Length < 2)
            {
                // too short
                return;
            }


            byte firstByte = payload[0];
            byte secondByte = payload[1];
            // The type comes from the first byte via H264NalUnit.GetNalType, and secondByte is
            // used only as the FU-A header.
            var type = H264NalUnit.GetNalType(firstByte);


            switch (type)
            {
                // Single NAL unit packet (RFC 6184 §5.6)

                // Non-fragmented NAL units (IDR, SPS, PPS, etc.)
                case H264NalUnitType.CodedSliceNonIDR:
                case H264NalUnitType.CodedSliceDataPartitionA:
                case H264NalUnitType.CodedSliceDataPartitionB:
                case H264NalUnitType.CodedSliceDataPartitionC:
                case H264NalUnitType.CodedSliceIDR:
                case H264NalUnitType.SEI:
                case H264NalUnitType.SPS:
                case H264NalUnitType.PPS:
                case H264NalUnitType.AccessUnitDelimiter:
                case H264NalUnitType.EndOfSequence:
                case H264NalUnitType.EndOfStream:
                case H264NalUnitType.FillerData:
                case H264NalUnitType.SPSExtension:
                case H264NalUnitType.PrefixNALUnit:
                case H264NalUnitType.SPSSubset:
                case H264NalUnitType.Reserved16:
                case H264NalUnitType.Reserved17:
                case H264NalUnitType.Reserved18:
                case H264NalUnitType.CodedSliceAuxiliary:
                case H264NalUnitType.CodedSliceExtension:
                case H264NalUnitType.CodedSliceExtensionDepthViewComponent:
                case H264NalUnitType.Reserved22:
                case H264NalUnitType.Reserved23:
                    {
                        // The whole payload, header byte included, becomes one unit.
                        Enqueue(new H264NalUnit(payload));
                        break;
                    }
                // STAP-A: one packet, multiple NAL units (RFC 6184 §5.7.1)

                case H264NalUnitType.STAP_A:
                    {
                        // Multiple NAL units aggregated in one packet
                        int offset = 1; // skip STAP-A header
                        while (offset + 2 <= payload.Length)
                        {
                            // Each aggregated unit is preceded by a 16-bit big-endian size: after
                            // the header, 00 03 a b c 00 02 d e yields [a b c] and then [d e],
                            // ending at offset 10.
                            ushort unitSize = (ushort)((payload[offset] << 8) | payload[offset + 1]);
                            offset += 2;
                            // A size running past the end stops the loop, and units already
                            // enqueued stay queued.
                            if (offset + unitSize > payload.Length)
                                break;

                            byte[] nalUnit = new byte[unitSize];
                            Array.Copy(payload, offset, nalUnit, 0, unitSize);
                            offset += unitSize;

                            Enqueue(new H264NalUnit(nalUnit));
                        }
                        break;
                    }
                // FU-A: fragmented NAL (RFC 6184 §5.8)

                case H264NalUnitType.FU_A:
                    {
                        // In the FU header, 0x80 marks the start, 0x40 marks the end, and the low
                        // five bits hold the original NAL type.
                        bool isStart = (secondByte & 0x80) != 0;
                        bool isEnd = (secondByte & 0x40) != 0;
                        int originalNalType = secondByte & 0x1F;

                        // A start fragment discards any unfinished unit still buffered, so a lost
                        // end fragment costs only that unit.
                        if (isStart)
                        {
                            // First fragment: reconstruct NAL header
                            m_nalBuffer.Clear();
                            // Keeps the F and NRI bits of the FU indicator and puts in the
                            // original type: indicator 0x7C with FU header 0x85 gives 0x60 | 5 =
                            // 0x65.
                            byte nalHeader = (byte)((firstByte & 0xE0) | originalNalType);
                            m_nalBuffer.AddRange([nalHeader]);
                            // Skips the indicator and FU header bytes, keeping only fragment data.
                            m_nalBuffer.AddRange(payload.AsSpan(2).ToArray());
                        }
                        else
                        {
                            // Continuation fragment without a preceding start fragment: drop it
                            if (m_nalBuffer.Count == 0)
                            {
                                break;
                            }

                            // Continuation fragment: append only payload
                            m_nalBuffer.AddRange(payload.AsSpan(2).ToArray());

                            if (isEnd)
                            {
                                // Last fragment: build final NAL unit
                                var nal = m_nalBuffer.ToArray();
                                // Clearing here sends later stray continuations into the
                                // empty-buffer drop above.
                                m_nalBuffer.Clear();
                                Enqueue(new H264NalUnit(nal));
                            }
                        }
                        break;
                    }
                default:
                        {
                            // Types outside the listed cases are logged and discarded, and nothing
                            // is queued.
                            AppLogger.Error($"Unknown NAL type: {type}");
                            break;
                        }
            }
        }
    }
}
