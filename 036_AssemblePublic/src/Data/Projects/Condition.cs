/*
 * Pairs an Operator with an untyped value.
 */
namespace Assemble.Public.Data.Projects
{
	public class Condition
	{
		public Condition(Operator @operator, object value)
		{
			Operator = @operator;
			Value = value;
		}

		/// <summary>
		/// Leaves Operator at its enum default and Value null.
		/// </summary>
		public Condition()
		{

		}

		public Operator Operator { get; set; }
		public object Value { get; set; }
	}
}
