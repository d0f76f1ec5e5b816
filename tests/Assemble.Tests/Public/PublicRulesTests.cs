/*
 * Checks the data-annotation rules on Grouping and the lenient JSON reading of
 * GridDataRequest.SelectedRowIds.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Assemble.Public.Data.Grid;
using Assemble.Public.Data.Projects;
using Newtonsoft.Json;
using Xunit;

namespace Assemble.Tests.Public
{
    public class PublicRulesTests
    {
        private static string[] Errors(Grouping grouping)
        {
            var results = new List<ValidationResult>();
            // Passing true makes the validator run every property attribute, not only Required,
            // and collect all failures instead of stopping at the first.
            Validator.TryValidateObject(grouping, new ValidationContext(grouping), results, true);
            return results.Select(r => r.ErrorMessage).ToArray();
        }

        [Fact]
        public void GroupingProperties_MustBeNonEmptyAndDistinct()
        {
            Assert.Empty(Errors(new Grouping { Name = "g", Properties = new List<string> { "a", "b" } }));
            Assert.Equal(new[] { "Grouping must specify at least one property." }, Errors(new Grouping { Name = "g", Properties = new List<string>() }));
            Assert.Equal(new[] { "Grouping cannot have duplicate properties." }, Errors(new Grouping { Name = "g", Properties = new List<string> { "a", "a" } }));
        }

        [Fact]
        public void SelectedRowIds_AcceptArrayOrSerializedArray()
        {
            // An array is read as-is, and a string holding a JSON array is parsed. A
            // whitespace-only string gives an empty list, and a malformed string gives null
            // instead of an exception.
            Assert.Equal(new[] { "1", "2" }, JsonConvert.DeserializeObject<GridDataRequest>("{\"SelectedRowIds\":[\"1\",\"2\"]}").SelectedRowIds);
            Assert.Equal(new[] { "3" }, JsonConvert.DeserializeObject<GridDataRequest>("{\"SelectedRowIds\":\"[\\\"3\\\"]\"}").SelectedRowIds);
            Assert.Empty(JsonConvert.DeserializeObject<GridDataRequest>("{\"SelectedRowIds\":\" \"}").SelectedRowIds);
            Assert.Null(JsonConvert.DeserializeObject<GridDataRequest>("{\"SelectedRowIds\":\"[broken\"}").SelectedRowIds);
        }
    }
}
