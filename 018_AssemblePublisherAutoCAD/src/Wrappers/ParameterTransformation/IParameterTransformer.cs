/*
 * Changes a parameter collection in place; nothing is returned.
 */
using Assemble.Domain.Interfaces;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterTransformation;

public interface IParameterTransformer
{
  void Transform(ICollection<IParameter> parameters);
}
