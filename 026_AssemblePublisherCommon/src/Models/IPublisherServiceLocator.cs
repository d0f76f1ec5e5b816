/*
 * Contract that maps a site name to the API base URI.
 */
using System;

namespace Assemble.Publisher.Common.Models
{
    public interface IPublisherServiceLocator
    {
        Uri GetApiUrl(string siteName);
    }
}
