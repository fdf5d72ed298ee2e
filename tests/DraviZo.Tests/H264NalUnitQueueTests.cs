namespace DraviZo.Tests;

/// <summary>
/// How H264NalUnitQueue.Assemble turns payloads (Annex B units, RFC 6184 packets) into NAL units.
/// </summary>
public class H264NalUnitQueueTests
{
	private readonly H264NalUnitQueue m_queue = new();

	[Theory]
	[InlineData(new byte[] { 0x00, 0x00, 0x00, 0x01, 0x67, 0x42, 0x00 })]
	[InlineData(new byte[] { 0x00, 0x00, 0x01, 0x67, 0x42, 0x00 })]
	public void StripsTheStartCode(byte[] payload)
	{
		m_queue.Assemble(payload);

		H264NalUnit? unit = m_queue.Dequeue();
		Assert.Equal(new byte[] { 0x67, 0x42, 0x00 }, unit?.Payload);
		Assert.Equal(H264NalUnitType.SPS, unit?.Type);
	}

	[Fact]
	public void SplitsStapAIntoItsUnits()
	{
		// Two units (SPS of 2 bytes, PPS of 3), then a size running past the end, which is dropped.
		m_queue.Assemble([0x78, 0x00, 0x02, 0x67, 0x42, 0x00, 0x03, 0x68, 0xCE, 0x38, 0x00, 0x09, 0x06]);

		Assert.Equal(new byte[] { 0x67, 0x42 }, m_queue.Dequeue()?.Payload);
		Assert.Equal(new byte[] { 0x68, 0xCE, 0x38 }, m_queue.Dequeue()?.Payload);
		Assert.Null(m_queue.Dequeue());
	}

	[Fact]
	public void ReassemblesFuAFromStartMiddleAndEnd()
	{
		// FU indicator 0x7C (NRI 3, type 28); FU header: start 0x80, end 0x40, type 5 (IDR slice).
		m_queue.Assemble([0x7C, 0x05, 0xAA]);
		m_queue.Assemble([0x7C, 0x45, 0xAB]);
		Assert.Null(m_queue.Dequeue());

		m_queue.Assemble([0x7C, 0x85, 0x01, 0x02]);
		m_queue.Assemble([0x7C, 0x05, 0x03]);
		Assert.Null(m_queue.Dequeue());
		m_queue.Assemble([0x7C, 0x45, 0x04]);
		H264NalUnit? unit = m_queue.Dequeue();
		Assert.Equal(new byte[] { 0x65, 0x01, 0x02, 0x03, 0x04 }, unit?.Payload);
		Assert.Equal(H264NalUnitType.CodedSliceIDR, unit?.Type);

		// A completed unit leaves no start for later continuations.
		m_queue.Assemble([0x7C, 0x05, 0x05]);
		m_queue.Assemble([0x7C, 0x45, 0x06]);
		Assert.Null(m_queue.Dequeue());
	}

	[Fact]
	public void NewSpsClearsOlderQueuedUnits()
	{
		// With no SPS queued, an SPS clears nothing.
		m_queue.Assemble([0x65, 0x88]);
		m_queue.Assemble([0x67, 0x42]);
		Assert.Equal(new byte[] { 0x65, 0x88 }, m_queue.Dequeue()?.Payload);

		m_queue.Assemble([0x68, 0xCE]);
		m_queue.Assemble([0x67, 0x4D]);
		Assert.Equal(new byte[] { 0x67, 0x4D }, m_queue.Dequeue()?.Payload);
		Assert.Null(m_queue.Dequeue());
	}
}
