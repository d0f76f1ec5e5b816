/*
 * Base for transformers that change an existing parameter using another. Transform finds the first
 * parameters named target and source, and when both exist and Test agrees it passes them to
 * DoTransform. Nothing is added or removed here.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.Interfaces;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterTransformation
{
    public abstract class EditParameterTransformer : IParameterTransformer

    {
        private readonly string _targetName;
        private readonly string _sourceName;  

        protected EditParameterTransformer(string targetName, string sourceName)
        {
            _targetName = targetName;
            _sourceName = sourceName;
        }

        protected virtual bool Test(IParameter targetParameter, IParameter sourceParameter)
        {
            return (targetParameter != null && sourceParameter != null);
        }

        protected abstract void DoTransform(IParameter targetParameter, IParameter sourceParameter, IEnumerable<IParameter> allParameters); 

        public void Transform(ICollection<IParameter> parameters)
        {
            var targetParameter = parameters.FirstOrDefault(param => param.Name == _targetName);
            var sourceParameter = parameters.FirstOrDefault(param => param.Name == _sourceName);

            // This null check runs before Test, so an override of Test never receives a missing
            // target or source, even if it skips the base check.
            if (targetParameter != null && sourceParameter != null)
            {
                if (Test(targetParameter, sourceParameter))
                {
                    DoTransform(targetParameter, sourceParameter, parameters);
                }
            }    
        }
    }
}
