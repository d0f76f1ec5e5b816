/*
 * Declares a single string-to-string Decrypt operation.
 */
namespace Assemble.Common.Data.Core.MultiTenant {
    public interface IDecrypt {
        string Decrypt(string input);
    }
}
