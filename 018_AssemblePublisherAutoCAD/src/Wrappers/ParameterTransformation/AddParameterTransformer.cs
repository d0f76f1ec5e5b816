/*
 * Base for transformers that add a parameter derived from an existing one. Transform finds the
 * first parameters named target and source. When Test passes, it creates the target as a copy of
 * the source's value, type and unit, appends it, and passes it to DoTransform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Common.Publishing;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterTransformation
{
    public abstract class AddParameterTransformer : IParameterTransformer

    {
        private readonly string _targetName;
        private readonly string _sourceName;

        protected AddParameterTransformer(string targetName, string sourceName)
        {
            _targetName = targetName;
            _sourceName = sourceName;
        }

        /// <summary>
        /// By default the target is added only when it is absent and the source is present, so a
        /// second run adds no duplicate. Overrides must still ensure the source is non-null,
        /// because the copy reads from it.
        /// </summary>
        protected virtual bool Test(IParameter targetParameter, IParameter sourceParameter)
        {
            return (targetParameter == null && sourceParameter != null);
        }

        protected abstract void DoTransform(IParameter targetParameter, IParameter sourceParameter, IEnumerable<IParameter> allParameters);

        public void Transform(ICollection<IParameter> parameters)
        {
            var targetParameter = parameters.FirstOrDefault(param => param.Name == _targetName);
            var sourceParameter = parameters.FirstOrDefault(param => param.Name == _sourceName);
            if (Test(targetParameter, sourceParameter))
            {
                targetParameter = new EditableParameter()
                {
                    Name = _targetName,
                    Value = sourceParameter.Value,
                    Type = sourceParameter.Type,
                    UnitType = sourceParameter.UnitType
                };
                // Adding first means the new parameter already appears in allParameters when
                // DoTransform runs.
                parameters.Add(targetParameter);
                DoTransform(targetParameter, sourceParameter, parameters);
            }


        }
    }
}
