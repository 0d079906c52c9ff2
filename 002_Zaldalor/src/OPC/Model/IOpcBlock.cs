namespace Zaldalor.OPC.Model
{
	/// <summary>
	/// The kind every OPC block belongs to; OpcBlock.Clone casts to it.
	/// </summary>
	public interface IOpcBlock
	{
	}
}
