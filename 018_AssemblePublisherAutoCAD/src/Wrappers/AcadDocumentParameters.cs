/*
 * Wraps an AutoCAD document's file name and source identifiers as four editable parameters, built
 * once in the constructor and exposed read-only through Parameters.
 */
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Common.Publishing;
using System.Collections.Generic;
using System.IO;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    public class AcadDocumentParameters : IHasParameters
    {
        public AcadDocumentParameters(AcadDocument document)
        {
            // The second entry drops folder and extension from FileName, so C:\Plans\Site.dwg
            // gives Site; only the fourth entry is typed as a number.
            Parameters = new List<IParameter>
            {
                new EditableParameter("File Name", document.FileName, ParameterType.Text),
                new EditableParameter("External Reference Name", Path.GetFileNameWithoutExtension(document.FileName), ParameterType.Text),
                new EditableParameter("Source Document Id Path", document.SourceDocumentIdPath, ParameterType.Text),
                new EditableParameter("Source Document Id", document.SourceDocumentId, ParameterType.Number)
            };
        }

        public IEnumerable<IParameter> Parameters { get; }
    }
}
