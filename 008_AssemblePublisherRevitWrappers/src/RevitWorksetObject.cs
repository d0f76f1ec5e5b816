/*
 * Wraps one Revit workset as a publishable object whose data is a fixed list of eight parameters,
 * built once in the constructor from the workset and its owning document. Its identity comes from
 * the sequential id the caller supplies and from the workset's unique id. The type, level,
 * geometry and additional-parameter members return fixed empty, null, false or -1 values.
 */
using System.Collections.Generic;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;
using IParameter = Assemble.Domain.Interfaces.IParameter;

namespace Assemble.Publisher.Revit.Wrappers
{
    public class RevitWorksetObject : IObject, IHasParameters, IHasGeometry
    {
        private readonly Autodesk.Revit.DB.Workset _workset;
        private readonly List<IParameter> _parameters;
        private readonly long _sourceId;

        public bool IncludeHiddenParameters { get; set; } = true;

        public RevitWorksetObject(Autodesk.Revit.DB.Workset workset, IDocument document, long sourceId)
        {
            _workset = workset;
            _sourceId = sourceId;
            // The values are read once, here, and stored, so later changes to the workset, such as
            // a new owner or open state, do not appear in Parameters. Kind is stored as its enum
            // text, to match the Text parameter type.
            _parameters = new List<IParameter>
            {
                new WorksetParameter{ Name= "Source Document Id", Value=document.SourceDocumentId, Type = ParameterType.Integer},
                new WorksetParameter{ Name= "Source Document Unique Id", Value=document.SourceDocumentUniqueId, Type = ParameterType.Text},
                new WorksetParameter{ Name= "File Name", Value=document.Name, Type = ParameterType.Text},
                new WorksetParameter{ Name= "Is Default Workset", Value=_workset.IsDefaultWorkset, Type = ParameterType.Boolean},
                new WorksetParameter{ Name= "Is Open", Value=_workset.IsOpen, Type = ParameterType.Boolean},
                new WorksetParameter{ Name= "Is Editable", Value=_workset.IsEditable, Type = ParameterType.Boolean},
                new WorksetParameter{ Name= "Owner", Value=_workset.Owner, Type = ParameterType.Text},
                new WorksetParameter{ Name= "Kind", Value=_workset.Kind.ToString(), Type = ParameterType.Text},
            };
        }

        public IEnumerable<IParameter> Parameters => _parameters;

        public MeshDetail meshDetail { get; set; }

        /// <summary>
        /// This method adds nothing to the builder, so a workset contributes no geometry whatever
        /// visibilityOverride is.
        /// </summary>
        public void ExtractGeometry(GeometryBuilder builder, bool visibilityOverride)
        {

        }

        public long Id => _sourceId;
        public string UniqueId => _workset.UniqueId.ToString();
        /// <summary>
        /// A workset has no backing type element here, so TypeId is fixed at -1 and IsType is
        /// false.
        /// </summary>
        public long TypeId => -1;
        public string Name => _workset.Name;
        public bool IsType => false;
        public bool IsHidden => false;
        public bool IsNullType => false;
        public IEnumerable<IParameter> AdditionalParameters { get; } = new List<IParameter>();
        public IEnumerable<string> TypeParameterNames { get; } = new List<string>();
        public double? TopLevelElevation { get; } = null;
        public double? BaseLevelElevation { get; } = null;
    }
}
