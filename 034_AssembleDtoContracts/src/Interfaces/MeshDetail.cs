/*
 * Detailed and Low are aliases equal to Fine and Coarse.
 */
namespace Assemble.Dto.Contracts.Interfaces
{
    public enum MeshDetail
    {
        Fine,
        Medium,
        Coarse,
        Detailed = Fine,
        Low = Coarse
     }
}
