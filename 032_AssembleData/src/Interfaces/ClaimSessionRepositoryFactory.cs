namespace Assemble.Data.Interfaces
{
    // not using generic func to inject this as a service to make testing easier
    public delegate IClaimSessionRepository ClaimSessionRepositoryFactory();

}
