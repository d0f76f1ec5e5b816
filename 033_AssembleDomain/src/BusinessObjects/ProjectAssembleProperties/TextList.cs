/*
 * Declares the "textList" property type, a string of length -1 ("max"), and the only subclass here
 * with lookup values.
 */
using Assemble.Domain.Interfaces;
using System;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    [PersistenceDescriptor("textList", PersistenceDataTypes.String, -1)]
    public class TextList : ProjectAssembleProperty
    {
        public override bool HasLookupValues => true;
    }
}
