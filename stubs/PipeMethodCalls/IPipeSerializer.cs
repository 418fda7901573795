// Stand-in for PipeMethodCalls' IPipeSerializer: turns call arguments and results into bytes and back.
namespace PipeMethodCalls;

public interface IPipeSerializer
{
	byte[] Serialize(object o);

	object Deserialize(byte[] data, Type type);
}
