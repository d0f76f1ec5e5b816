/*
 * Hands out unique long ids: GenerateId counts upward past every id already taken, and RegisterId
 * records ids chosen elsewhere so that later generated ids skip them.
 */
namespace Assemble.Publisher.Navisworks.Extractors
{
    using System.Collections.Generic;
    using ModelItem = Autodesk.Navisworks.Api.ModelItem;

    public class IdGenerator
    {
        private readonly HashSet<long> _ids = new HashSet<long>();

        /// <summary>
        /// Starts at 0xfffff, so the first generated id is 0x100000.
        /// </summary>
        public long LastGeneratedId { get; private set; } = 0xfffff;

        public long GenerateId()
        {
            do
            {
                LastGeneratedId++;
            } while (!RegisterId(LastGeneratedId));

            return LastGeneratedId;
        }

        public bool RegisterId(long id)
        {
            if(_ids.Contains(id))
                return false;
            _ids.Add(id);
            return true;
        }
    }
}
