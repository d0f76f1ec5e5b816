/*
 * Wraps a data-tree repository in a service layer that mostly forwards calls, in sync and async
 * pairs, and adds logic in a few places. Copy picks a name that is unique within the project,
 * ignoring case, before the repository copies the tree. GetProjectTree and GetProjectTreeAsync
 * build a parent/child hierarchy in memory from the flat code list. ReplaceProjectCodes checks an
 * imported outline of codes, works out each code's parent from the order of the levels, and passes
 * the whole list to a bulk merge.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using FenleNo.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNo.Core
{
    public class DataTreeService : IDataTreeService
    {
        private readonly IDataTreeRepository _dataTreeRepository;

        public DataTreeService(IDataTreeRepository dataTreeRepository)
        {
            _dataTreeRepository = dataTreeRepository;
        }

        public DataTree GetById(int dataTreeId)
        {
            return _dataTreeRepository.GetById(dataTreeId);
        }

        public async Task<DataTree> GetByIdAsync(int dataTreeId, CancellationToken cancellationToken = default)
        {
            return await _dataTreeRepository.GetByIdAsync(dataTreeId, cancellationToken).ConfigureAwait(false);
        }

        public IEnumerable<DataTree> GetDataTreeList(int projectId)
        {
            return _dataTreeRepository.DataTreeList(projectId);
        }

        public async Task<IEnumerable<DataTree>> GetDataTreeListAsync(int projectId)
        {
            return await _dataTreeRepository.DataTreeListAsync(projectId);
        }

        public IEnumerable<DataTree> GetDataTreeListByLinkedPropertyDisplay(string display)
        {
            return _dataTreeRepository.DataTreeListByLinkedPropertyDisplay(display);
        }

        public async Task<IEnumerable<DataTree>> GetDataTreeListByLinkedPropertyDisplayAsync(string display)
        {
            return await _dataTreeRepository.DataTreeListByLinkedPropertyDisplayAsync(display);
        }

        public async Task<IEnumerable<DataTree>> GetDataTreeListByModelVersionIdAsync(int modelVersionId, CancellationToken cancellationToken = default)
        {
            return await _dataTreeRepository.DataTreeListByModelVersionIdAsync(modelVersionId, cancellationToken).ConfigureAwait(false);
        }

        public DataTree Create(DataTree dataTree)
        {
            return _dataTreeRepository.Insert(dataTree, null);
        }

        public async Task<DataTree> CreateAsync(DataTree dataTree, CancellationToken cancellationToken = default)
        {
            return await _dataTreeRepository.InsertAsync(dataTree, null, cancellationToken).ConfigureAwait(false);
        }

        public IEnumerable<string> GetAssignedProperties(int dataTreeId)
        {
            return _dataTreeRepository.GetAssignedProperties(dataTreeId);
        }

        public async Task<IEnumerable<string>> GetAssignedPropertiesAsync(int dataTreeId)
        {
            return await _dataTreeRepository.GetAssignedPropertiesAsync(dataTreeId);
        }

        /// <summary>
        /// Returns the tree as read back by GetById after the update, not the object passed in.
        /// UpdateAsync instead returns whatever the repository's async update gives.
        /// </summary>
        public DataTree Update(DataTree dataTree)
        {
            _dataTreeRepository.UpdateDataTree(dataTree);
            return _dataTreeRepository.GetById(dataTree.Id);
        }

        public Task<DataTree> UpdateAsync(DataTree dataTree, CancellationToken cancellationToken = default)
        {
            return _dataTreeRepository.UpdateDataTreeAsync(dataTree, cancellationToken);
        }

        public DataTree Copy(DataTree dataTree)
        {
            // Checks the project's tree list again on every pass, so the name keeps changing until
            // no existing tree matches it.
            while (DataTreeNameExists(dataTree.ProjectId, dataTree.Name))
            {
                // Matches a number in parentheses at the very end of the name. For example, "Plan
                // (2)" captures 2 and becomes "Plan (3)", and "Plan(2)" becomes "Plan(3)".
                var pattern = @"\((\d+)\)$";
                if (int.TryParse(Regex.Match(dataTree.Name, pattern).Groups[1].Value, out var number))
                {
                    number++;
                    dataTree.Name = Regex.Replace(dataTree.Name, pattern, $@"({number})");
                }
                else
                {
                    // The name has no trailing parenthesised number, or the number does not fit in
                    // an int, so " (1)" is added. For example, "Plan" becomes "Plan (1)", and on
                    // the next pass "Plan (2)" if that name is also taken.
                    dataTree.Name = dataTree.Name + " (1)";
                }
            }

            // The caller's DataTree has already had its Name changed in place by the loop above
            // when the copy is made.
            return _dataTreeRepository.CopyDataTree(dataTree);
        }

        private bool DataTreeNameExists(int projectId, string name)
        {
            var trees = _dataTreeRepository.DataTreeList(projectId);
            // Compares names through ToLowerInvariant, so "Plan" and "PLAN" count as the same
            // name.
            return trees.Any(tree => tree.Name.ToLowerInvariant() == name.ToLowerInvariant());
        }

        public string[] UpdateModelVersionFromCatalog(ModelVersion modelVersion, int dataTreeId, string columnName, int userId, bool overwrite)
        {
            // Wraps the single model version in a one-element array so that both overloads share
            // the same repository call.
            return UpdateModelVersionFromCatalog(new[] { modelVersion }, dataTreeId, columnName, userId, overwrite);
        }

        public string[] UpdateModelVersionFromCatalog(IEnumerable<ModelVersion> modelVersions, int dataTreeId, string columnName, int userId, bool overwrite)
        {
            return _dataTreeRepository.UpdateModelVersionFromCatalog(modelVersions, dataTreeId, columnName, userId, overwrite);
        }

        public async Task<string[]> UpdateModelVersionFromCatalogAsync(IEnumerable<ModelVersion> modelVersions, int dataTreeId, string columnName, int userId, bool overwrite)
        {
            return await _dataTreeRepository.UpdateModelVersionFromCatalogAsync(modelVersions, dataTreeId, columnName, userId, overwrite);
        }

        public int DataTreeCodeDepth(int dataTreeId)
        {
            return _dataTreeRepository.DataTreeCodeDepth(dataTreeId);
        }

        public Dictionary<int, int> ProjectDataTreeCodeDepthDictionary(int projectId)
        {
            return _dataTreeRepository.ProjectDataTreeCodeDepthDictionary(projectId);
        }

        public void DeleteDataTree(int projectId, int dataTreeId)
        {
            _dataTreeRepository.Delete(projectId, dataTreeId);
        }

        public async Task<bool> DeleteDataTreeAsync(int projectId, int dataTreeId, CancellationToken cancellationToken = default)
        {
            return await _dataTreeRepository.DeleteAsync(projectId, dataTreeId, cancellationToken).ConfigureAwait(false);
        }

        public IEnumerable<DataTreeCode> GetDataTreeCodeFlatList(int dataTreeId)
        {
            return _dataTreeRepository.FlatList(dataTreeId);
        }

        public async Task<IEnumerable<DataTreeCode>> GetDataTreeCodeFlatListAsync(int dataTreeId)
        {
            // Passes a default token, so callers of this method cannot cancel the read.
            return await _dataTreeRepository.FlatListAsync(dataTreeId, default(CancellationToken));
        }

        public Task<IEnumerable<DataTreeCode>> FlatListUnsortedAsync(int dataTreeId, CancellationToken cancellationToken = default)
        {
            return _dataTreeRepository.FlatListUnsortedAsync(dataTreeId, cancellationToken);
        }

        public IEnumerable<DataTreeCode> GetProjectTree(int dataTreeId)
        {
            var flatList = GetDataTreeCodeFlatList(dataTreeId);
            // Indexes every code by Id so that each child can find its parent in constant time.
            // Duplicate Ids throw from ToDictionary.
            var results = flatList.ToDictionary(code => code.Id);
            List<DataTreeCode> roots = new List<DataTreeCode>();

            foreach (var code in results.Values)
            {
                if (!code.ParentId.HasValue)
                {
                    roots.Add(code); // If it doesn't have a parent, it is a root code.
                }
                else
                {
                    // The parent must be in the same flat list. A ParentId with no matching code
                    // throws KeyNotFoundException. Children are added to the fetched code objects,
                    // so the returned roots carry the whole tree.
                    results[code.ParentId.Value].Children.Add(code); // Otherwise, add it to its parent's children list.
                }
            }

            return roots;
        }

        /// <summary>
        /// Builds the same hierarchy as GetProjectTree, starting from the async flat list.
        /// </summary>
        public async Task<IEnumerable<DataTreeCode>> GetProjectTreeAsync(int dataTreeId)
        {
            var flatList = await GetDataTreeCodeFlatListAsync(dataTreeId);
            var results = flatList.ToDictionary(code => code.Id);
            List<DataTreeCode> roots = new List<DataTreeCode>();

            foreach (var code in results.Values)
            {
                if (!code.ParentId.HasValue)
                {
                    roots.Add(code); // If it doesn't have a parent, it is a root code.
                }
                else
                {
                    results[code.ParentId.Value].Children.Add(code); // Otherwise, add it to its parent's children list.
                }
            }

            return roots;
        }

        public void ReplaceProjectCodes(int projectId, int dataTreeId, IEnumerable<DataTreeCode> newCodes)
        {
            Dictionary<string, DataTreeCode> codeDictionary;
            try
            {
                // Keys the codes by Code, so a duplicate code throws ArgumentException from
                // ToDictionary and stops the import before any checks run.
                codeDictionary = newCodes.ToDictionary(code => code.Code);
            }
            catch (ArgumentNullException)
            {
                // ToDictionary throws ArgumentNullException when a code's key is null or the input
                // sequence is null. Both cases are reported as a missing Code column.
                throw new ArgumentException("The required key column Code is missing or empty.");
            }

            // We are going to wrap the incoming codes with an added field for tracking parent
            // code so that we can do validation before inserting to the database. We will do level shifting validation
            // as we go through the list.
            //
            // The stack holds the chain of parent codes above the current level.
            Stack<ImportableDataTreeCode> codeStack = new Stack<ImportableDataTreeCode>();
            ImportableDataTreeCode previousElement = null;
            int offset = 0;

            // Builds the wrapper list once. The same objects are checked, given parents and then
            // bulk-merged, so anything set in the loop reaches the repository.
            var importableList = codeDictionary.Values.Select(c => new ImportableDataTreeCode(c)).ToList();

            foreach (var importable in importableList)
            {
                // Counts from one, so the messages show a 1-based position in the list. This is
                // only an approximate line in the source data.
                offset++;

                if (string.IsNullOrWhiteSpace(importable.Code))
                {
                    throw new ArgumentException($"A code is missing around line {offset}.");
                }

                if (string.IsNullOrWhiteSpace(importable.Description))
                {
                    throw new ArgumentException($"A description is missing around line {offset}.");
                }

                if (importable.Description.Length > 255)
                {
                    throw new ArgumentException($"A description is longer than the maximum of 255 characters around line {offset}.");
                }

                if (importable.Level < 1)
                {
                    throw new ArgumentException($"A bad level is around line {offset}.");
                }

                // The first code must be level 1, because a deeper first code would have no parent
                // above it.
                if (previousElement == null && importable.Level > 1)
                {
                    throw new ArgumentException($"Code must start at level one at line {offset}.");
                }

                // Levels may rise by only one step at a time. For example, a level 3 code right
                // after a level 1 code is rejected, while any drop is allowed.
                if (previousElement != null && importable.Level > (previousElement.Level + 1))
                {
                    throw new ArgumentException($"Code {importable.Code} is listed as level {importable.Level} (around line {offset}) which is more than one step up from previous code {previousElement.Code} which is level {previousElement.Level}.");
                }

                importable.ProjectId = projectId;
                importable.DataTreeId = dataTreeId;

                if (previousElement != null)
                {
                    // A sibling takes the parent on top of the stack. A level 1 code with an empty
                    // stack gets no ParentCode.
                    if (importable.Level == previousElement.Level && codeStack.Count > 0)
                    {
                        importable.ParentCode = codeStack.Peek().Code;
                    }
                    else if (importable.Level > previousElement.Level)
                    {
                        // Going one level deeper makes the previous code the new parent, and it
                        // stays on the stack until the outline climbs back above it.
                        codeStack.Push(previousElement);
                        importable.ParentCode = previousElement.Code;
                    }
                    else if (importable.Level < previousElement.Level)
                    {
                        // Pops one parent for each level climbed. For levels 1,2,3,2,1 as
                        // A,B,C,D,E: B pushes A, C pushes B, D pops B and gets parent A, and E
                        // pops A and gets no parent.
                        for (var i = previousElement.Level; i > importable.Level; i--)
                        {
                            if (codeStack.Count > 0)
                            {
                                codeStack.Pop();
                            }
                        }

                        if (codeStack.Count > 0)
                        {
                            importable.ParentCode = codeStack.Peek().Code;
                        }
                    }
                }

                previousElement = importable;
            }

            // All codes are passed to the repository only after every one of them has passed the
            // checks, so a failed check stops the merge from running at all.
            _dataTreeRepository.BulkMerge(dataTreeId, importableList);
        }

        public Task<(IEnumerable<DataTreeCode> DataTreeCodes, IEnumerable<TreeCodeColumnBase> TreeCodeColumns, IEnumerable<LightweightPropertyMetadata> Properties)> GetDataTreeCodesAndTreeCodeColumnsAndPropertiesAsync(int dataTreeId, ModelVersion modelVersion, CancellationToken cancellationToken = default)
        {
            return _dataTreeRepository.GetDataTreeCodesAndTreeCodeColumnsAndPropertiesAsync(dataTreeId, modelVersion, cancellationToken);
        }
    }
}
