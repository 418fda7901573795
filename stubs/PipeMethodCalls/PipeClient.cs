// Stand-in for PipeMethodCalls' PipeClient<T>, which NuGet does not serve: the caller's end of a PipeServer<T>.
using System.IO.Pipes;
using System.Linq.Expressions;

namespace PipeMethodCalls;

public sealed class PipeClient<T>(IPipeSerializer serializer, PipeStream stream)
{
	/// <summary>Calls the method that <paramref name="call"/> names on the server's handler; an error that the server sent back is thrown.</summary>
	public async Task<TResult> InvokeAsync<TResult>(Expression<Func<T, TResult>> call)
	{
		var method = (MethodCallExpression)call.Body;
		using var request = new MemoryStream();
		using (var writer = new BinaryWriter(request))
		{
			writer.Write(method.Method.Name);
			writer.Write(method.Arguments.Count);
			foreach (var argument in method.Arguments)
			{
				var data = serializer.Serialize(Expression.Lambda(argument).Compile().DynamicInvoke()!);
				writer.Write(data.Length);
				writer.Write(data);
			}
		}
		await Frame.WriteAsync(stream, request.ToArray()).ConfigureAwait(false);

		var reply = await Frame.ReadAsync(stream).ConfigureAwait(false) ?? throw new IOException("The pipe closed before the reply came.");
		using var reader = new BinaryReader(new MemoryStream(reply));
		if (!reader.ReadBoolean())
		{
			throw new InvalidOperationException(reader.ReadString());
		}
		return (TResult)serializer.Deserialize(reader.ReadBytes(reader.ReadInt32()), typeof(TResult));
	}
}
