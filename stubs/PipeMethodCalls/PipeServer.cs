// Stand-in for PipeMethodCalls' PipeServer<T>, which NuGet does not serve: it answers the calls that a
// PipeClient<T> sends over the pipe stream, with its own framing (see Frame.cs).
// A call is the method's name and its arguments, each serialized; the reply is the serialized result or the error's message.
using System.IO.Pipes;
using System.Reflection;

namespace PipeMethodCalls;

public sealed class PipeServer<T>(IPipeSerializer serializer, PipeStream stream, Func<T> handlerFactory) : IDisposable
{
	private Task _serving = Task.CompletedTask;

	/// <summary>Waits for the client, then answers its calls in the background.</summary>
	public async Task WaitForConnectionAsync()
	{
		if (stream is NamedPipeServerStream server && !server.IsConnected)
		{
			await server.WaitForConnectionAsync().ConfigureAwait(false);
		}
		_serving = Task.Run(Serve);
	}

	/// <summary>Completes when the client has closed its end.</summary>
	public Task WaitForRemotePipeCloseAsync() => _serving;

	public void Dispose() => stream.Dispose();

	private async Task Serve()
	{
		while (await Frame.ReadAsync(stream).ConfigureAwait(false) is { } request)
		{
			try
			{
				await Frame.WriteAsync(stream, Answer(request)).ConfigureAwait(false);
			}
			catch (IOException)
			{
				return;
			}
		}
	}

	private byte[] Answer(byte[] request)
	{
		using var reply = new MemoryStream();
		using (var writer = new BinaryWriter(reply))
		{
			try
			{
				using var reader = new BinaryReader(new MemoryStream(request));
				string name = reader.ReadString();
				var args = new byte[reader.ReadInt32()][];
				for (int i = 0; i < args.Length; i++)
				{
					args[i] = reader.ReadBytes(reader.ReadInt32());
				}
				var method = typeof(T).GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length)
					?? throw new MissingMethodException(typeof(T).Name, name);
				var parameters = method.GetParameters();
				var result = method.Invoke(handlerFactory(), [.. args.Select((a, i) => serializer.Deserialize(a, parameters[i].ParameterType))]);
				var data = serializer.Serialize(result!);
				writer.Write(true);
				writer.Write(data.Length);
				writer.Write(data);
			}
			catch (Exception ex)
			{
				writer.Write(false);
				writer.Write((ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message);
			}
		}
		return reply.ToArray();
	}
}
