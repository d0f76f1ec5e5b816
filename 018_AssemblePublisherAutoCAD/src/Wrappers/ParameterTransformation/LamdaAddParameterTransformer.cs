/*
 * Add transformer whose extra condition and adjustment are supplied as delegates, so a derived
 * parameter can be defined inline without a subclass.
 */
using System;
using System.Collections.Generic;
using Assemble.Domain.Interfaces;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterTransformation
{
    public class LamdaAddParameterTransformer : AddParameterTransformer
    {
        private readonly Action<IParameter, IParameter> _action;
        private readonly Func<IParameter, IParameter, bool> _test;

        public LamdaAddParameterTransformer(string targetName, string sourceName, Action<IParameter, IParameter> action, Func<IParameter,IParameter,bool> test = null)
            : base(targetName, sourceName)
        {
            _action = action;
            _test = test;
        }

        protected override bool Test(IParameter targetParameter, IParameter sourceParameter)
        {
            // With a null predicate only the base rule applies: the target is missing and the
            // source is present.
            return base.Test(targetParameter, sourceParameter) && (_test == null || _test(targetParameter, sourceParameter));
        }

        protected override void DoTransform(IParameter targetParameter, IParameter sourceParameter, IEnumerable<IParameter> allParameters)
        {
            
            try
            {
                // Exceptions from the action are swallowed, and the copied target has already been
                // added, so a failing action leaves an unadjusted copy in the collection.
                _action(targetParameter,sourceParameter);
            }
            catch (Exception)
            {
                // NOOP
            }
        }
    }
}
