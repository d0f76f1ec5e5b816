/*
 * Tests domain logic directly: merging show and hide rules, unit conversion SQL, tree node ids,
 * geometry and face binary round trips, query cloning, enumeration mapping through DataContract
 * serialization, rule-to-WHERE translation, extended properties read from JSON, and the audit
 * events filter. Each test builds plain objects and asserts on results or exact SQL strings.
 * RulesWhere borrows the data tests' mocked catalog so that rule clauses are written against known
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.Serialization;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.BusinessObjects.AuditEvents;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities.Visualization;
using Assemble.Domain.Exceptions;
using Assemble.Domain.Utility;
using EventType = Assemble.Public.Data.EventType;
using Unit = Assemble.Domain.Entities.Unit;
using Xunit;

namespace Assemble.Tests.Domain
{
    public class DomainTests
    {
        /// <summary>
        /// Builds a Category rule with one Equals condition on target 1, where hide sets
        /// IsExcluded.
        /// </summary>
        private static Rule Category(string name, bool hide) =>
            new Rule("Category", PropertyType.String, new Condition(Operator.Equals, name)) { IsExcluded = hide, TargetId = 1 };

        [Fact]
        public void Merge_HideThenUnhide_LeavesOneRule()
        {
            var set = new RuleSet();
            var engine = new RulesEngine();
            engine.Merge(set, Category("Walls", true));
            engine.Merge(set, Category("Doors", true));
            // Showing Walls cancels the earlier Walls hide, which leaves only the Doors hide.
            engine.Merge(set, Category("Walls", false));

            var rule = Assert.Single(set.Rules);
            Assert.True(rule.IsExcluded);
            Assert.Equal("Doors", (string)rule.Conditions.Single().Value);
        }

        [Fact]
        public void HideAll_RuleCoveredOnlyOnAnotherTarget_IsAdded()
        {
            var otherTarget = Categories(true, "Walls", "Doors");
            otherTarget.TargetId = 2;
            // Target 2 already hides Walls, while target 1 only shows Doors.
            var set = new RuleSet(otherTarget, Category("Doors", false));
            // Walls must still be hidden on target 1, because coverage by a rule on another target
            // does not count.
            new RulesEngine().Merge(set, new[] { Category("Walls", true) }, RuleAction.HideAll);

            Assert.Contains(set.Rules, r => r.TargetId == 1 && r.IsExcluded && (string)r.Conditions.Single().Value == "Walls");
        }

        private static Rule Categories(bool hide, params string[] names) =>
            new Rule("Category", PropertyType.String, names.Select(n => new Condition(Operator.Equals, n)).ToArray()) { IsExcluded = hide, TargetId = 1 };

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Merge_TrimsEveryOppositeRuleItOverlaps(bool hide)
        {
            // Both existing opposite rules contain Walls, so the merge has to trim each of them
            // and not stop at the first.
            var set = new RuleSet(Categories(!hide, "Walls", "Doors"), Categories(!hide, "Walls", "Floors"));
            new RulesEngine().Merge(set, Category("Walls", hide));

            Assert.DoesNotContain(set.Rules, r => r.IsExcluded != hide && r.Conditions.Any(c => (string)c.Value == "Walls"));
        }

        [Fact]
        public void Merge_HideInsideShownRange_IsKept()
        {
            var set = new RuleSet(new Rule("Area", PropertyType.Numeric, new Condition(Operator.GreaterThan, 3)) { TargetId = 1 });
            // Area > 5 lies inside the shown range Area > 3, so the hide is kept as a rule of its
            // own.
            new RulesEngine().Merge(set, new Rule("Area", PropertyType.Numeric, new Condition(Operator.GreaterThan, 5)) { IsExcluded = true, TargetId = 1 });

            Assert.Contains(set.Rules, r => r.IsExcluded);
        }

        [Fact]
        public void Merge_DisjointRule_AddsItsCountOnce()
        {
            var walls = Category("Walls", true);
            walls.Count = 10;
            var set = new RuleSet(walls);
            var added = Categories(true, "Doors", "Floors");
            added.Count = 5;
            // The two hides share no category, and the merge ends with one rule whose Count is 10
            // + 5 = 15.
            new RulesEngine().Merge(set, added);

            Assert.Equal(15, Assert.Single(set.Rules).Count);
        }

        [Fact]
        public void RemoveSourceIdAllConditions_HidesOnlySourceIdTargets()
        {
            var set = new RuleSet(
                new Rule("Category", PropertyType.String, new Condition(Operator.Equals, "all")) { TargetId = 7 },
                new Rule("SourceId", PropertyType.String, new Condition(Operator.Equals, "all")) { TargetId = 8 });
            var versions = new List<ModelVersion> { new ModelVersion { ModelId = 7 }, new ModelVersion { ModelId = 8 } };
            // Only the SourceId rule with the value all is removed, and the version whose ModelId
            // equals that rule's TargetId, 8, leaves the list.
            set.RemoveSourceIdAllConditions(versions);

            Assert.Equal(new[] { 7 }, versions.Select(v => v.ModelId));
            Assert.Equal("Category", Assert.Single(set.Rules).Property);
        }

        /// <summary>
        /// Both units share dimension type 1 and differ only in scale and shift.
        /// </summary>
        private static Unit U(int id, double scale, double shift) =>
            new Unit { Id = id, Scale = scale, Shift = shift, DimensionTypeId = 1, DimensionType = new DimensionType { Id = 1 } };

        [Theory]
        [InlineData(2, 3, 1, 0)]
        [InlineData(1, 0, 2, 3)]
        [InlineData(1000, 0, 1, 0)]
        [InlineData(0.5, -4, 3, 2)]
        public void ConversionExpression_GivesSameResultAsConvert(double fromScale, double fromShift, double toScale, double toShift)
        {
            Unit from = U(1, fromScale, fromShift), to = U(2, toScale, toShift);
            var sql = Unit.ConstructConversionExpression(from, to, "10");
            // DataTable.Compute evaluates the generated expression text, so it can be compared
            // with Convert on the same input to nine decimal places.
            var evaluated = Convert.ToDouble(new System.Data.DataTable().Compute(sql, null), CultureInfo.InvariantCulture);
            Assert.Equal(Unit.Convert(from, to, 10), evaluated, 9);
        }

        [Fact]
        public void TreeNodeId_InstanceIdParsesBack()
        {
            var group = new GroupSpecification();
            group.GroupByFieldsAndValues.Add(Tuple.Create("Level", "L1"));
            var info = new TreeNodeInfo { TakeoffType = TakeoffType.Instance, GroupSpecification = group, VersionId = 7, CategoryName = "Walls", ItemId = 42, Id = 9L };

            var id = TreeNodeId.GetNodeId(info, 0);
            // With index 0 the id joins the group value, version, category, item id and node id
            // with underscores.
            Assert.Equal("L1_7_Walls_42_9", id);

            // The field names tell the parser that the first part, L1, is the value of Level.
            var parsed = TreeNodeId.ParseNodeId(id, 0, new[] { "Level" });
            Assert.Equal(TakeoffType.Instance, parsed.TakeoffType);
            Assert.Equal(("Level", "L1"), (parsed.GroupSpecification.GroupByFieldsAndValues[0].Item1, parsed.GroupSpecification.GroupByFieldsAndValues[0].Item2));
            Assert.Equal((7, "Walls", 42L, 9L), (parsed.VersionId.Value, parsed.CategoryName, parsed.ItemId.Value, (long)parsed.Id));
        }

        [Fact]
        public void TreeNodeId_VersionlessIdParsesBack()
        {
            var group = new GroupSpecification();
            group.GroupByFieldsAndValues.Add(Tuple.Create("Level", "L1"));
            var info = new TreeNodeInfo { TakeoffType = TakeoffType.Instance, GroupSpecification = group, VersionId = 7, CategoryName = "Walls", ItemId = 42, Id = 9L };

            var id = TreeNodeId.GetNodeId(info, 0, embedVersionId: false);
            // Without the version the id has one part fewer.
            Assert.Equal("L1_Walls_42_9", id);

            var parsed = TreeNodeId.ParseNodeId(id, 0, new[] { "Level" });
            // A versionless id parses with a null VersionId, and the overload without an index
            // still finds the category.
            Assert.Equal((null, "Walls", 42L, 9L), (parsed.VersionId, parsed.CategoryName, parsed.ItemId.Value, (long)parsed.Id));
            Assert.Equal("Walls", TreeNodeId.ParseNodeId(id, new[] { "Level" }).CategoryName);
        }

        [Fact]
        public void Geometry_RoundTripsThroughCompressedBinary()
        {
            // Layout written by ToBinary: length, vertex count, XYZ floats, indices, face per triangle, RGBA per face.
            var vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0) };
            var indices = Geometry.EncodeIndices(new[] { 0, 1, 2, 1, 3, 2 });
            // The length prefix counts 4 bytes for the vertex count, 12 bytes per vertex and the
            // encoded indices, which here is 4 + 48 + indices.Count.
            var bytes = new List<byte>(BitConverter.GetBytes(4 + 12 * vertices.Length + indices.Count));
            bytes.AddRange(BitConverter.GetBytes((uint)vertices.Length));
            bytes.AddRange(vertices.SelectMany(v => new[] { v.X, v.Y, v.Z }).SelectMany(BitConverter.GetBytes));
            bytes.AddRange(indices);
            // Four uints form the face record and are followed by one RGBA color.
            bytes.AddRange(new[] { 2u, 0u, 0u, 4u }.SelectMany(BitConverter.GetBytes));
            bytes.AddRange(new byte[] { 10, 20, 30, 255 });

            // FromBinary is given compressed bytes, and true is passed on both reads.
            var geometry = Geometry.FromBinary(CompressionHelper.Compress(bytes.ToArray()), true);
            // Writing the parsed geometry back and reading it again covers ToBinary as well as
            // FromBinary.
            var copy = Geometry.FromBinary(geometry.ToBinary().Bytes, true);

            Assert.Equal(vertices, copy.Vertices);
            var face = Assert.Single(copy.Faces);
            Assert.Equal(new[] { 0, 1, 2, 1, 3, 2 }, face.Indices);
            Assert.Equal((10, 20, 30), (face.Material.Red, face.Material.Green, face.Material.Blue));
        }

        [Fact]
        public void Clone_KeepsExplicitAdditionalColumnsAndEditVersion()
        {
            // Clone keeps AdditionalColumns that were set explicitly.
            var clone = (Query)new Query { AdditionalColumns = new List<string> { "Width" } }.Clone();
            Assert.Equal(new[] { "Width" }, clone.AdditionalColumns);

            var edit = new EditQuery { ModelVersionId = 42, ChildQueries = new List<Query> { new Query { QueryType = QueryType.Instance, Id = 5L } } };
            var editClone = (EditQuery)edit.Clone();
            // The clone's table parameter name embeds the version id 42.
            Assert.Equal("tvp42SourceIds", editClone.SourceIdTableParameter);
            // The WHERE clause built from the child instance query comes out the same on both
            // copies.
            Assert.Equal(edit.WhereClause, editClone.WhereClause);
        }

        [Fact]
        public void EnumerationMapper_SurvivesDataContractRoundTrip()
        {
            // Value 1 of Function has a general map and a second map that is limited to Walls.
            var mapper = new EnumerationMapper(new[]
            {
                new EnumerationMap { PropertyName = "Function", IntValue = 1, TextValue = "Exterior" },
                new EnumerationMap { PropertyName = "Function", IntValue = 1, TextValue = "Bearing", CategoryName = "Walls" },
            });
            var serializer = new DataContractSerializer(typeof(EnumerationMapper));
            var buffer = new MemoryStream();
            serializer.WriteObject(buffer, mapper);
            // Rewinds the stream so that ReadObject starts at the serialized data.
            buffer.Position = 0;
            var copy = (EnumerationMapper)serializer.ReadObject(buffer);

            // Basic Walls picks the Walls map, Doors falls back to the general map, and UnMap
            // matches exterior regardless of case.
            Assert.Equal("Bearing", copy.Map("Function", 1, "Basic Walls"));
            Assert.Equal("Exterior", copy.Map("Function", 1, "Doors"));
            Assert.Equal(1, copy.UnMap("Function", "exterior", "Doors"));
        }

        private static IWhereClauseGenerator RulesWhere(params Rule[] rules)
        {
            // The catalog holds Category, Level, Width and SourceId, and it reports ModelId 1.
            var catalog = Assemble.Tests.Data.DataTestCatalog.Create(7, Assemble.Tests.Data.DataTestCatalog.Text("Category"), Assemble.Tests.Data.DataTestCatalog.Text("Level"),
                Assemble.Tests.Data.DataTestCatalog.Quantity("Width"), Assemble.Tests.Data.DataTestCatalog.Text("SourceId"));
            Moq.Mock.Get(catalog).SetupGet(c => c.ModelId).Returns(1);
            return new Query { RuleSet = new RuleSet { Rules = rules.ToList() } }.GetWhereClauseGenerator(catalog);
        }

        [Fact]
        public void RulesWhereClause_JoinsConstraintsAndKeepsExclusions()
        {
            // A constraint holding only instance-set references drops out of the clause without instance sets.
            var walls = Category("Walls", false);
            walls.Constraints.Add(new Constraint("Level", PropertyType.String, false, new Condition(Operator.Equals, Guid.NewGuid().ToString())));
            // The constraint drops out, so only the Category condition remains inside the nested
            // parentheses.
            Assert.Equal("((( (D.[Category] = N'Walls'))))", RulesWhere(walls).WhereClauseWithPrefixExcludeInstanceSet);

            // A hide rule on a missing column still joins its two constraints.
            var missing = new Rule("Missing", PropertyType.String, new Condition(Operator.Equals, "x")) { IsExcluded = true };
            missing.Constraints.Add(new Constraint("Category", PropertyType.String, false, new Condition(Operator.Equals, "Walls")));
            missing.Constraints.Add(new Constraint("Level", PropertyType.String, false, new Condition(Operator.Equals, "L1")));
            // Missing is not a catalog column, so only the two constraints remain, joined by AND
            // and written without the D. prefix.
            Assert.Equal("(( ([Category] = N'Walls' AND ([Level] = N'L1'))))", RulesWhere(missing).WhereClause);

            // Hiding 5 < Width < 10 keeps the widths outside that range.
            var range = new Rule("Width", PropertyType.Numeric, new Condition(Operator.GreaterThan, "5"), new Condition(Operator.LessThan, "10")) { IsExcluded = true, TargetId = 1 };
            // Hiding 5 < Width < 10 becomes its complement, Width <= 5 OR Width at or above 10.
            Assert.Contains("<= 5) OR (", RulesWhere(range).WhereClause);
        }

        [Fact]
        public void RulesWhereClause_BlankSourceIdBecomesIsNull()
        {
            var blankId = new Rule("SourceId", PropertyType.Numeric, new Condition(Operator.Equals, "(blank)")) { TargetId = 1 };
            // (blank) becomes IS NULL on the bigint cast instead of an equality test.
            Assert.Equal("((( ((CAST(D.SourceId as bigint)) IS NULL))))", RulesWhere(blankId).WhereClause);
        }

        [Fact]
        public void EnumerationMapper_WithoutCategoryMaps_SurvivesDataContractRoundTrip()
        {
            var serializer = new DataContractSerializer(typeof(EnumerationMapper));
            var buffer = new MemoryStream();
            serializer.WriteObject(buffer, new EnumerationMapper(new[] { new EnumerationMap { PropertyName = "Function", IntValue = 1, TextValue = "Exterior" } }));
            buffer.Position = 0;
            var copy = (EnumerationMapper)serializer.ReadObject(buffer);

            // With only a map that has no category, Walls falls back to that map after the round
            // trip.
            Assert.Equal("Exterior", copy.Map("Function", 1, "Walls"));
        }

        [Fact]
        public void Face_FromBinaryReadsWhatToBinaryWrote()
        {
            // 70000 is above 65535, so the round trip covers an index that does not fit in 16
            // bits.
            var face = new Face { Indices = { 3, 70000, 5 } };
            Assert.Equal(face.Indices, Face.FromBinary(face.ToBinary().Bytes).Indices);
        }

        [Fact]
        public void CodeWithJsonNullExtendedProperties_FallsBack()
        {
            var code = new AssemblyCode { ExtendedPropertiesJson = "null" };
            var treeCode = new DataTreeCode { ExtendedPropertiesJson = "null" };

            // The JSON text null yields no object, and both code types then return the fallback
            // value.
            Assert.Equal("none", code.GetExtendedPropertySafely("UnitCost", "none"));
            Assert.Equal("none", treeCode.GetExtendedPropertySafely("UnitCost", "none"));
        }

        [Fact]
        public void EventsFilter_BuildsWhereAndPagesForward()
        {
            // The filter reads the admin_logs stream with a limit of 10, one event type and one
            // email address.
            var filter = new EventsFilter(new EventsRequestViewModel { StreamType = "admin_logs", Limit = 10, Types = "CreateModelVersion", Users = "a@b.c" });
            var sql = filter.SqlWhereClause;

            Assert.Contains("Id >= @position", sql);
            Assert.Contains("EventType < 999", sql);
            Assert.Contains("EventType in @eventTypes", sql);
            Assert.Contains("AccountEmail in @emails", sql);
            // The alias placeholder is left for the caller to fill, and the default order is
            // ascending by Id.
            Assert.EndsWith("order by {ALIAS_PLACEHOLDER}Id Asc", sql);
            Assert.Equal(new[] { EventType.CreateModelVersion }, filter.EventTypes);
            // NextRequest(40, 57) continues from the last id plus one, so 57 gives 58.
            Assert.Equal(58, filter.NextRequest(40, 57).StreamPosition.EventId);

            filter.SortDirection = SortDirection.Desc;
            Assert.EndsWith("Id Desc", filter.SqlWhereClause);
            Assert.Throws<EventsErrorException>(() => new EventsFilter(new EventsRequestViewModel { StreamType = "admin_logs", Users = "nobody" }));
        }
    }
}
