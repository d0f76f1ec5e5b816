/*
 * Edit transformer whose condition and change are supplied as delegates, so one parameter can be
 * rewritten from another without a subclass.
 */
using System;
using System.Collections.Generic;
using Assemble.Domain.Interfaces;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterTransformation
{
    public class LamdaEditParameterTransformer : EditParameterTransformer
    {
        private Action<IParameter, IParameter> _action;
        private Func<IParameter, IParameter,bool> _test;

        public LamdaEditParameterTransformer(string targetName, string sourceName, Action<IParameter, IParameter> action, Func<IParameter,IParameter,bool> test = null)
            : base(targetName, sourceName)
        {
            _action = action;
            _test = test;
        }

        protected override bool Test(IParameter targetParameter, IParameter sourceParameter)
        {
            // With no predicate the edit runs whenever both named parameters exist.
            return base.Test(targetParameter, sourceParameter) && (_test == null || _test(targetParameter, sourceParameter));
        }

        protected override void DoTransform(IParameter targetParameter, IParameter sourceParameter, IEnumerable<IParameter> allParameters)
        {
            try
            {
                // Exceptions from the action are swallowed, so changes it made to the target
                // before throwing stay in place, and later transformers still run.
                _action(targetParameter, sourceParameter);
            }
            catch (Exception)
            {
                // NOOP
            }
           
        }
    }
}
