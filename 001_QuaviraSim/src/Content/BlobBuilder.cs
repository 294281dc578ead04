/*
 * Appends single bytes, byte spans and little-endian 64-bit integers to one growable array, then
 * hands back the written prefix as a span or a copy.
 */
namespace Quavira.Sim.Content;

sealed class BlobBuilder
{
	byte[] buffer = new byte[1<<16];
	int length;
	public ReadOnlySpan<byte> Bytes => buffer.AsSpan(0, length);
	/// <summary>
	/// Grows to double the capacity, or exactly enough when one append needs more: 65536 bytes
	/// holding 65530, plus 10 more, becomes 131072.
	/// </summary>
	void Require(int with) { if (length + with > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, length + with)); }
	public void Int8(byte x) { this.Require(1); buffer[length++] = x; }
	public void Data(ReadOnlySpan<byte> x) { this.Require(x.Length); x.CopyTo(buffer.AsSpan(length)); length += x.Length; }
	public void Int64(long x) { this.Require(8); System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(length), x); length += 8; }
	// The names the world saver (WorldState, as ByteBuffer) writes with.
	public void Write(byte x) => Int8(x);
	public void Write(ReadOnlySpan<byte> x) => Data(x);
	public void WriteInt64(long x) => Int64(x);
	public byte[] ToArray() => Bytes.ToArray();
}
