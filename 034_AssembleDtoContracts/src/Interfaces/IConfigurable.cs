/*
 * Gives implementers such as documents and categories a settable PublisherConfiguration.
 */
using Assemble.Domain.Entities;

namespace Assemble.Dto.Contracts.Interfaces;
public interface IConfigurable
{
    PublisherConfiguration Configuration { get; set; }
}
