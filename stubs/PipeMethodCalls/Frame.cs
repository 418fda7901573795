// Part of the PipeMethodCalls stand-in: its own wire format, each message a 4-byte length and that many bytes.
namespace PipeMethodCalls;

internal static class Frame
{
	public static async Task WriteAsync(Stream stream, byte[] data)
	{
		await stream.WriteAsync(BitConverter.GetBytes(data.Length)).ConfigureAwait(false);
		await stream.WriteAsync(data).ConfigureAwait(false);
		await stream.FlushAsync().ConfigureAwait(false);
	}

	/// <summary>The next message, or null once the other end has closed the pipe.</summary>
	public static async Task<byte[]?> ReadAsync(Stream stream)
	{
		try
		{
			var length = new byte[4];
			await stream.ReadExactlyAsync(length).ConfigureAwait(false);
			var data = new byte[BitConverter.ToInt32(length)];
			await stream.ReadExactlyAsync(data).ConfigureAwait(false);
			return data;
		}
		catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException)
		{
			return null;
		}
	}
}
