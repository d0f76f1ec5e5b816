/*
 * Declares one method that supplies a ClientInfo value.
 */
using Assemble.Common.Articles;

namespace Assemble.Common.Services.Interfaces;

public interface IClientInfoProvider {
    ClientInfo GetClientInfo();
}
