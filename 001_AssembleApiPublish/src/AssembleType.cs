using System.Collections.Generic;
using Assemble.Public.Publish;
using Assemble.Dto.Contracts.Interfaces;

namespace Assemble.Api.Publish
{
    /// <summary>
    /// Type record read from the source document; Id 0 marks a type with no identifier of its own,
    /// which is then matched by name.
    /// </summary>
    public class AssembleType : IAssembleType
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }
        
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public long Id { get; set; }

        public IEnumerable<IAssembleProperty> Properties { get; set; }
    }
}
