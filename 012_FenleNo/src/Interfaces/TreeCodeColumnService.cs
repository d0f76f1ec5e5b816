/*
 * Passes tree-code column requests straight to ITreeCodeColumnRepository. Each method awaits the
 * matching repository call with the same arguments and cancellation token and returns its result
 * unchanged. The service adds no validation, caching or error handling, so it enforces no rule of
 * its own on the project, tree, schema or column arguments.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using FenleNo.Interfaces;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNo.Interfaces
{
    public class TreeCodeColumnService : ITreeCodeColumnService
    {
        /// <summary>
        /// The injected repository is the only state, and nothing is kept between calls.
        /// </summary>
        private readonly ITreeCodeColumnRepository _repository;
        public TreeCodeColumnService(ITreeCodeColumnRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// The association is done entirely by the repository. The strings it returns are passed
        /// back without being inspected or filtered.
        /// </summary>
        public async Task<IEnumerable<string>> AssociateColumnsToDataTreeCode(
            int projectId, 
            int dataTreeId, 
            string schemaName, 
            int dataTreeCodeId, 
            IEnumerable<string> columns, 
            CancellationToken cancellationToken = default)
        {
            var list = await _repository
                .AssociateColumnsToDataTreeCode(projectId, dataTreeId, schemaName, dataTreeCodeId, columns, cancellationToken);

            return list;

        }
        public async Task<IEnumerable<TreeCodeColumn>> GetColumns(
            int projectId, 
            int dataTreeId, 
            string schemaName, 
            int dataTreeCodeId, 
            CancellationToken cancellationToken = default)
        {
            var list = await _repository
                .GetColumns(projectId, dataTreeId, schemaName, dataTreeCodeId, cancellationToken);
            return list;
        }

        /// <summary>
        /// This mirrors AssociateColumnsToDataTreeCode, with the same arguments, and hands back the
        /// repository's string list as it is.
        /// </summary>
        public async Task<IEnumerable<string>> DisassociateColumnsFromDataTreeCode(
            int projectId, 
            int dataTreeId, 
            string schemaName, 
            int dataTreeCodeId, 
            IEnumerable<string> columns, 
            CancellationToken cancellationToken = default)
        {
            var list = await _repository
                .DisassociateColumnsFromDataTreeCode(projectId, dataTreeId, schemaName, dataTreeCodeId, columns, cancellationToken);

            return list;
        }

        /// <summary>
        /// Unlike the other methods, this one is keyed by a ModelVersion instead of ids. It returns
        /// the repository's bool sequence unchanged.
        /// </summary>
        public async Task<IEnumerable<bool>> GetExistsTreeCodeColumnTable(ModelVersion modelVersion, CancellationToken cancellationToken = default)
        {
            var list = await _repository
                .GetExistsTreeCodeColumnTable(modelVersion, cancellationToken);
            return list;
        }
    }
}
