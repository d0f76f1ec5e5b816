/*
 * Contract for a job run with parameters of type T and a Hangfire perform context.
 */
using Hangfire.Server;
using System.Threading.Tasks;

namespace Assemble.Jobs;

public interface IAssembleJob<in T> where T : class
{
    Task ExecuteAsync(T parameters, PerformContext context);
}
