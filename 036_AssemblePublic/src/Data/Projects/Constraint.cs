namespace Assemble.Public.Data.Projects
{
	public class Constraint : BaseConstraint
	{
		public Constraint(string property, params Condition[] conditions)
			: base(property, conditions)
		{
		}

		protected Constraint()
		{
		}
	}
}
