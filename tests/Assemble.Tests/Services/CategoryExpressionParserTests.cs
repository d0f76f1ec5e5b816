/*
 * Checks how formula-based custom properties are evaluated against a container of typed
 * parameters. The stub helper exposes the container's parameters by name, and `Container` builds
 * them with a type suffix in the key. `Evaluate` runs the parser over the definitions and collects
 * each result by its output name. The expectations show that formulas refer to parameters without
 * their type suffix, can use earlier results, and give null when they cannot be parsed.
 */
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts;
using FenleNo;
using Xunit;

namespace Assemble.Tests.Services;

public class CategoryExpressionParserTests
{
    private class Helper : ICategoryHelper
    {
        public IEnumerable<string> GetAvailableParameters(IParameterContainer pc) => pc.Parameters.Keys;
        public IParameter GetParameter(IParameterContainer pc, string name) => pc.Parameters.TryGetValue(name, out var p) ? p : null;
    }

    private class Container : IParameterContainer
    {
        public IDictionary<string, IParameter> Parameters { get; } = new Dictionary<string, IParameter>();
        public Container Add(string name, object value, ParameterType type)
        {
            Parameters[name] = new ParameterDto { Name = name, Value = value, Type = type };
            return this;
        }
    }

    private static CustomPropertyDefinition Def(string name, string formula) =>
        new CustomPropertyDefinition { Name = name, RevitParameterTransform = formula, DataType = "float" };

    /// <summary>
    /// The per-parameter callback does nothing, so only the returned parameters are checked;
    /// `ToDictionary` would throw if two results shared a name.
    /// </summary>
    private static Dictionary<string, object> Evaluate(Container container, params CustomPropertyDefinition[] defs) =>
        new CategoryExpressionParser(new Helper(), defs, Datasource.Revit).Evaluate(container, (p, d) => { })
            .ToDictionary(p => p.Name, p => (object)p.Value);

    [Fact]
    public void FormulasEvaluateOverParametersAndEarlierResults()
    {
        // Width 2 times Height 3 gives 6, and "DuctArea * 2" reads that earlier result as 12. The
        // incomplete "Width *" is expected to give null without stopping "Five", which comes after
        // it.
        var result = Evaluate(new Container().Add("Width_double", 2.0, ParameterType.Double).Add("Height_double", 3.0, ParameterType.Double),
            Def("Duct Area", "Width * Height"), Def("Double Area", "DuctArea * 2"), Def("Bad", "Width *"), Def("Five", "5"));

        Assert.Equal(6.0, Convert.ToDouble(result["Duct Area_double"]));
        Assert.Equal(12.0, Convert.ToDouble(result["Double Area_double"]));
        Assert.Null(result["Bad_double"]);
        Assert.Equal(5, Convert.ToInt32(result["Five_double"]));
    }

    [Fact]
    public void IdentifiersInEveryBranchAreRead()
    {
        // With Width 2000, "Width < 1000" is false, so Pick takes Height (3). Both is true &&
        // true, and Either is false || true, so Height has to be resolved in every branch.
        var result = Evaluate(new Container().Add("Width_double", 2000.0, ParameterType.Double).Add("Height_double", 3.0, ParameterType.Double),
            Def("Pick", "Width < 1000 ? Width : Height"), Def("Both", "Width > 1000 && Height > 1"), Def("Either", "Width < 1000 || Height > 1"));

        Assert.Equal((3.0, true, true), (Convert.ToDouble(result["Pick_double"]), result["Both_double"], result["Either_double"]));
    }

    [Fact]
    public void TextWithUnitsIsReadAsNumber()
    {
        // The text "5' 6\"" must be read as 5.5 feet, and 5.5 times Height 2 gives 11, compared to
        // six decimal places.
        var result = Evaluate(new Container().Add("Width_string", "5' 6\"", ParameterType.String).Add("Height_double", 2.0, ParameterType.Double),
            Def("Area", "Width * Height"));
        Assert.Equal(11.0, Convert.ToDouble(result["Area_double"]), 6);

        // The parser is built with no definitions, because only its string-to-number conversion is
        // used here.
        var parser = new CategoryExpressionParser(new Helper(), new CustomPropertyDefinition[0], Datasource.Revit);
        var mm = new ParameterDto { Value = "12.5 mm", Type = ParameterType.String };
        // The DTO is changed in place: its value becomes 12.5, its unit is recorded as Millimeter,
        // and its type switches to Double.
        parser.ParseStringParameter(mm);
        Assert.Equal((12.5, "Millimeter", ParameterType.Double), ((double)mm.Value, mm.UnitType, mm.Type));
    }
}
