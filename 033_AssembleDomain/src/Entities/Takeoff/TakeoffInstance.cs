/*
 * A takeoff tree node linked to a Datasource. Its name is SourceSpecificDisplayId, or Id when that
 * is null, and setting the name throws.
 */
namespace Assemble.Domain.Entities.Takeoff
{
    public class TakeoffInstance : TakeoffBase
    {
        public override TakeoffType TakeoffType => TakeoffType.Instance;

        public override string AssembleName
        {
            get => SourceSpecificDisplayId ?? Id?.ToString();
            set => throw new System.InvalidOperationException("Cannot set Name on instances, name is the Id from the system");
        }

        public Datasource Datasource { get; set; }
        
    }
}
