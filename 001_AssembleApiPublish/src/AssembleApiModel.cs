/*
 * Wraps a data-layer Model as an IAssembleModel: Id reads and writes straight through to the
 * wrapped model, and Name returns its ModelName.
 */
using Assemble.Public.Data.Projects;
using Assemble.Public.Publish;

namespace Assemble.Api.Publish
{
    public class AssembleApiModel : IAssembleModel
    {
        private readonly Model _assembleModel;

        public AssembleApiModel(Model assembleModel)
        {
            _assembleModel = assembleModel;
        }

        public int Id
        {
            get => _assembleModel.Id;
            set => _assembleModel.Id = value;
        }

        public string Name => _assembleModel.ModelName;
    }
}
