using System.Collections.Generic;
using Assemble.Publisher.Common.Models;

namespace Assemble.Publisher.Common
{
    /// <summary>
    /// Stores the server connections and the remembered project/model choice per file.
    /// </summary>
    public interface IConfigurationProvider
    {
        IEnumerable<ConnectionInfo> GetServerConnections();
        bool SaveServerConnections(IEnumerable<ConnectionInfo> connections);
        IEnumerable<ModelCookie> GetModelCookies();
        bool SaveModelCookies(IEnumerable<ModelCookie> cookies);
    }
}
