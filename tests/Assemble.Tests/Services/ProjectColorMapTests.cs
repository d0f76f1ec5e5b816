/*
 * Checks how ProjectService.GetPropertyColors builds a colour for each value of a model property
 * across versions, and how ProjectColorMap reads colour overrides. The constructor wires only the
 * project repository, the takeoff repository and the version service; every other dependency is
 * null, so the tested paths must not touch them. Version 5 resolves to a column catalog whose
 * metadata knows only "Level", and that catalog decides which property names are accepted.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Public.Data.Projects;
using FenleNo.Core;
using FenleNo.Interfaces;
using Moq;
using Xunit;
using ModelVersion = Assemble.Domain.Entities.ModelVersion;

namespace Assemble.Tests.Services;

public class ProjectColorMapTests
{
    private readonly Mock<IProjectRepository> _projects = new();
    private readonly Mock<ITakeoffRepository> _takeoffs = new();
    private readonly ProjectService _service;
    private readonly ModelVersion _version = new ModelVersion { Id = 5, ProjectId = 1 };

    public ProjectColorMapTests()
    {
        var versions = new Mock<IModelVersionService>();
        // GetById returns the shared version instance, so the catalog setup keyed on that same
        // instance below matches.
        versions.Setup(v => v.GetById(5)).Returns(new[] { _version });
        var catalog = new Mock<IModelVersionColumnCatalog>();
        catalog.Setup(c => c.MetadataDictionary).Returns(new Dictionary<string, PropertyMetadata> { ["Level"] = new PropertyMetadata() });
        catalog.Setup(c => c.DataTreeLevelDictionary).Returns(new Dictionary<string, DataTreeLevel>());
        _takeoffs.Setup(t => t.GetColumnCatalog(_version)).Returns(catalog.Object);
        _service = new ProjectService(_projects.Object, null, null, null, null, _takeoffs.Object, null, null, null, null, null, null,
            versions.Object, null, null, null, null, null);
    }

    [Fact]
    public void KnownValuesKeepTheirColourAndNewOnesAreAssignedAndStored()
    {
        var red = new RgbColor(1, 2, 3, 255);
        // The stored map already colours L1, so only L2 should need a new colour.
        _projects.Setup(p => p.GetColorMap(1, "Level")).Returns(new ColorMap { PropertyName = "Level", ValuesMap = new Dictionary<string, RgbColor> { ["L1"] = red } });
        // Each tuple carries an instance id and a property value: L2 occurs on instances 10 and 12
        // and L1 on 11. The setup matches only when the last two arguments are null.
        _takeoffs.Setup(t => t.GetInstancePropertyValues(_version, "Level", null, null))
            .Returns(new[] { Tuple.Create(10L, 0L, "L2"), Tuple.Create(11L, 0L, "L1"), Tuple.Create(12L, 0L, "L2") });

        var colors = _service.GetPropertyColors(1, new[] { 5 }, null, "Level", null);

        // L1 is expected before L2 even though L2 is met first in the takeoff rows.
        Assert.Equal(new[] { "L1", "L2" }, colors.Select(c => c.Value));
        Assert.Same(red, colors[0].Color);
        // The first newly assigned colour is expected to be pure red.
        Assert.Equal(new byte[] { 255, 0, 0 }, new[] { colors[1].Color.R, colors[1].Color.G, colors[1].Color.B });
        // Instances are grouped per version id, here the two L2 rows under version 5.
        Assert.Equal(new long[] { 10, 12 }, colors[1].VersionInstances[5]);
        // Adding L2 must persist the map once.
        _projects.Verify(p => p.UpdateProjectColors(1, It.Is<ColorMap>(m => m.ValuesMap.ContainsKey("L2"))), Times.Once);
    }

    [Fact]
    public void UnknownPropertyIsRejectedAndColourOverridesAreReadAsColours()
    {
        _projects.Setup(p => p.GetColorMap(1, It.IsAny<string>())).Returns((int _, string name) => new ColorMap { PropertyName = name, ValuesMap = new Dictionary<string, RgbColor>() });
        // "Nope" is not in the catalog metadata.
        Assert.Throws<ArgumentException>(() => _service.GetPropertyColors(1, new[] { 5 }, null, "Nope", null));

        // The "ColorOverrides" map turns "R,G,B" text into a colour with alpha 255 and yields null
        // when a part is not a number. Reading a colour this way leaves the map unmarked as
        // updated.
        var overrides = new ProjectColorMap(new ColorMap { PropertyName = "ColorOverrides", ValuesMap = new Dictionary<string, RgbColor>() });
        var color = overrides.GetColor("10,20,30");
        Assert.Equal(new byte[] { 10, 20, 30, 255 }, new[] { color.R, color.G, color.B, color.A });
        Assert.Null(overrides.GetColor("10,x,30"));
        Assert.False(overrides.IsColorMapUpdated);
    }
}
