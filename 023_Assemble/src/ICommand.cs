/*
 * Declares the single parameterless Execute contract that command types implement.
 */
using CommandLine;

namespace Assemble
{
    public interface ICommand
    {
        void Execute();
    }
}
