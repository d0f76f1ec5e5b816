/*
 * Reads tab-separated Uniformat classification rows into AssemblyCode or DataTreeCode objects, and
 * writes such objects back out as tab-separated lines. Parsing drops blank and header rows, splits
 * each row on tabs and gives each column the header name at its position. ParseAndSet then looks
 * that name up in a case-insensitive map of setters, or falls back to storing the raw text in
 * ExtendedProperties. Category columns are resolved through the category service for every row,
 * while output reads a category list that is loaded once and cached. The two object types take
 * parallel paths through matching overloads, differing in how Level is parsed and in the last
 * column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Assemble.Common;
using Assemble.Common.Extensions;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Public.Logging;
using FenleNo.Interfaces;
using Microsoft.Extensions.Logging;

namespace FenleNo.Parsing
{
    public class UniformatClassificationsParser
    {
        private readonly ICategoryService _categoryService;
        /// <summary>
        /// Stays null until Categories is first read; only the output methods read it, so parsing
        /// alone never loads the full list.
        /// </summary>
        private List<Category> _categories;
        /// <summary>
        /// Header name to setter. Because the comparer ignores case, "unitcost" and "UNIT COST"
        /// reach the same setter as "UnitCost".
        /// </summary>
        private readonly Dictionary<string, Action<AssemblyCode, string[], int, string>> _columnFunction;
        private readonly Dictionary<string, Action<DataTreeCode, string[], int, string>> _columnFunctionDataTree;
        private readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// Loads every category on first access and reuses that list for the parser's lifetime, so
        /// categories added or changed in the service afterwards are not seen by
        /// RevitCategoryIdForOutput.
        /// </summary>
        private List<Category> Categories
        {
            get
            {
                if (_categories == null)
                {
                    _categories = _categoryService.FindAll().ToList();
                }

                return _categories;
            }
        }

        /// <summary>
        /// The header arrays built inside the parse methods use only one spelling per column. The
        /// other aliases matter only to callers that invoke ParseAndSet directly with their own
        /// header names.
        /// </summary>
        public UniformatClassificationsParser(ICategoryService categoryService)
        {
            _categoryService = categoryService;

            // Create a map of the various headers and the setter function associated with each
            _columnFunction = new Dictionary<string, Action<AssemblyCode, string[], int, string>>(StringComparer.OrdinalIgnoreCase)
            {
                {"Code", CodeSetter},
                {"AssemblyCode", CodeSetter},
                {"Assembly Code", CodeSetter},
                {"UniformatCode", CodeSetter},
                {"Uniformat Code", CodeSetter},
                {"Uniformat", CodeSetter},
                {"Description", DescriptionSetter},
                {"Level", LevelSetter},
                {"RevitCategoryId", RevitCategoryIdSetter},
                {"Revit Category Id", RevitCategoryIdSetter},
                {"CategoryId", CategoryIdSetter},
                {"Category Id", CategoryIdSetter},
                {"Category", CategoryNameSetter},
                {"Category Name", CategoryNameSetter},
                {"TakeoffQuantity", TakeoffQuantitySetter},
                {"Takeoff Quantity", TakeoffQuantitySetter},
                {"Quantity", TakeoffQuantitySetter},
                {"UnitCost", UnitCostSetter},
                {"Unit Cost", UnitCostSetter},
                {"Unit Cost (USD)", UnitCostSetter},
                {"Cost", UnitCostSetter},
                {"Required LOD", RequiredLodSetter},
                {"RequiredLOD", RequiredLodSetter},
                {"Required Level of Development", RequiredLodSetter},
                {"RequiredLevelOfDevelopment", RequiredLodSetter},
            };

            // Same aliases as _columnFunction plus Comments and Comment, which exist only for data
            // tree codes.
            _columnFunctionDataTree = new Dictionary<string, Action<DataTreeCode, string[], int, string>>(StringComparer.OrdinalIgnoreCase)
            {
                {"Code", CodeSetter},
                {"AssemblyCode", CodeSetter},
                {"Assembly Code", CodeSetter},
                {"UniformatCode", CodeSetter},
                {"Uniformat Code", CodeSetter},
                {"Uniformat", CodeSetter},
                {"Description", DescriptionSetter},
                {"Level", LevelSetter},
                {"RevitCategoryId", RevitCategoryIdSetter},
                {"Revit Category Id", RevitCategoryIdSetter},
                {"CategoryId", CategoryIdSetter},
                {"Category Id", CategoryIdSetter},
                {"Category", CategoryNameSetter},
                {"Category Name", CategoryNameSetter},
                {"TakeoffQuantity", TakeoffQuantitySetter},
                {"Takeoff Quantity", TakeoffQuantitySetter},
                {"Quantity", TakeoffQuantitySetter},
                {"UnitCost", UnitCostSetter},
                {"Unit Cost", UnitCostSetter},
                {"Unit Cost (USD)", UnitCostSetter},
                {"Cost", UnitCostSetter},
                {"Required LOD", RequiredLodSetter},
                {"RequiredLOD", RequiredLodSetter},
                {"Required Level of Development", RequiredLodSetter},
                {"RequiredLevelOfDevelopment", RequiredLodSetter},
                {"Comments", CommentsSetter},
                {"Comment", CommentsSetter}
            };
        }

        /// <summary>
        /// Keeps non-blank lines that do not begin, case-insensitively, with Code or Uniformat,
        /// which drops header rows. For example, "Code\tDescription" is skipped and
        /// "A1010\tStandard Foundations" is kept. A data row whose first cell starts with either
        /// word is skipped as well.
        /// </summary>
        private bool TestLine(string line)
        {
            return !string.IsNullOrWhiteSpace(line) && line.IndexOf("Code", StringComparison.OrdinalIgnoreCase) != 0
                                        && line.IndexOf("Uniformat", StringComparison.OrdinalIgnoreCase) != 0;
        }
        
        /// <summary>
        /// Deferred: nothing is parsed until the result is enumerated, and each enumeration parses
        /// the lines again and repeats the category lookups. A bad row throws at the point of
        /// enumeration that reaches it.
        /// </summary>
        public IEnumerable<AssemblyCode> ParseAssemblyCodes(IEnumerable<string> lines)
        {
            return lines.Where(TestLine).Select(ParseAssemblyCode);
        }

        public IEnumerable<DataTreeCode> ParseDataTreeCodes(IEnumerable<string> lines)
        {
            return lines.Where(TestLine).Select(ParseDataTreeCode);
        }

        /// <summary>
        /// Parsing an uniformat classification file into an object
        /// </summary>
        public IEnumerable<AssemblyCode> ParseAssemblyCodes(Stream file)
        {
            // Same deferred pipeline over the lines read from the stream, so the stream must stay
            // open until the result has been enumerated.
            return ParseAssemblyCodes(file.ReadLines());
        }

        public IEnumerable<DataTreeCode> ParseDataTreeCodes(Stream file)
        {
            return ParseDataTreeCodes(file.ReadLines());
        }

        public AssemblyCode ParseAssemblyCode(string line)
        {
            try
            {
                // Columns are positional: the i-th tab-separated cell is always handled as
                // headers[i], whatever header row the file had.
                var headers = new[] { "Code", "Description", "Level", "RevitCategoryId", "TakeoffQuantity", "UnitCost", "RequiredLOD" };
                // StringSplitOptions.None keeps empty cells, so positions stay aligned. For
                // example, "A10\t\t2" gives ["A10", "", "2"], and Level still reads "2".
                var columns = line.Split(new[] { "\t" }, StringSplitOptions.None).ToArray();

                var code = new AssemblyCode();
                // A row with fewer than seven cells simply leaves later fields unset. An eighth
                // cell makes headers[i] throw IndexOutOfRangeException, which the catch below logs
                // and wraps.
                for (var i = 0; i < columns.Length; i++)
                {
                    ParseAndSet(code, columns, i, headers[i]);
                }

                return code;
            }
            catch (Exception ex)
            {
                // Any failure, from a setter's parse or from the header index, is logged with the
                // offending line and rethrown wrapped, so one bad row stops the enumeration.
                Logger.LogError("An error occured attempting to parse the Assembly Code line: {0}\n\n{1}\n\n{2}", line, ex.Message, ex.StackTrace);
                throw new Exception($"ParseAssemblyCode threw an exception on line:\n\n{line}", ex);
            }
        }

        public DataTreeCode ParseDataTreeCode(string line)
        {
            try
            {
                // Same positional scheme as ParseAssemblyCode, except the seventh column is
                // Comments instead of RequiredLOD.
                var headers = new[] { "Code", "Description", "Level", "RevitCategoryId", "TakeoffQuantity", "UnitCost", "Comments" };
                var columns = line.Split(new[] { "\t" }, StringSplitOptions.None).ToArray();

                var code = new DataTreeCode();
                for (var i = 0; i < columns.Length; i++)
                {
                    ParseAndSet(code, columns, i, headers[i]);
                }

                return code;
            }
            catch (Exception ex)
            {
                Logger.LogError("An error occured attempting to parse the data tree code line: {0}\n\n{1}\n\n{2}", line, ex.Message, ex.StackTrace);
                throw new Exception($"ParseDataTreeCode threw an exception on line:\n\n{line}", ex);
            }
        }

        public void ParseAndSet(AssemblyCode assemblyCode, string[] columns, int position, string name)
        {
            // Never hit from the parse loops, whose bound is columns.Length; this guards direct
            // callers passing a position past the end.
            if (position >= columns.Length)
            {
                return;
            }

            // Known headers go to their typed setter. Any other name stores the raw cell under
            // that name in ExtendedProperties.
            if (_columnFunction.ContainsKey(name))
            {
                _columnFunction[name](assemblyCode, columns, position, name);
            }
            else
            {
                GenericSetter(assemblyCode, columns, position, name);
            }
        }

        public void ParseAndSet(DataTreeCode dataTreeCode, string[] columns, int position, string name)
        {
            if (position >= columns.Length)
            {
                return;
            }

            // Same dispatch as the AssemblyCode overload, but through the data tree map, which
            // also knows Comments.
            if (_columnFunctionDataTree.ContainsKey(name))
            {
                _columnFunctionDataTree[name](dataTreeCode, columns, position, name);
            }
            else
            {
                GenericSetter(dataTreeCode, columns, position, name);
            }
        }

        public void CodeSetter(AssemblyCode assemblyCode, string[] columns, int position, string name)
        {
            // Trimmed, so surrounding spaces in the cell do not end up in the code.
            assemblyCode.Code = columns[position].Trim();
        }

        public void CodeSetter(DataTreeCode code, string[] columns, int position, string name)
        {
            code.Code = columns[position].Trim();
        }

        public void DescriptionSetter(AssemblyCode assemblyCode, string[] columns, int position, string name)
        {
            assemblyCode.Description = columns[position].Trim();
        }

        public void DescriptionSetter(DataTreeCode code, string[] columns, int position, string name)
        {
            code.Description = columns[position].Trim();
        }

        public void LevelSetter(AssemblyCode assemblyCode, string[] columns, int position, string name)
        {
            // int.Parse uses the current culture and accepts only whole numbers. An empty cell or
            // "2.0" throws, which fails the whole row.
            assemblyCode.Level = int.Parse(columns[position].Trim());
        }

        public void LevelSetter(DataTreeCode code, string[] columns, int position, string name)
        {
            // Unlike the assembly version, this accepts decimals. decimal.Parse followed by
            // Convert.ToInt32 rounds half to even, so "2.0" gives 2, "2.5" gives 2 and "3.5" gives
            // 4. An empty cell still throws.
            code.Level = Convert.ToInt32(decimal.Parse(columns[position].Trim()));
        }

        public void RevitCategoryIdSetter(AssemblyCode assemblyCode, string[] columns, int position, string name)
        {
            // A blank cell leaves CategoryId untouched, while non-numeric text makes int.Parse
            // throw.
            if (!string.IsNullOrWhiteSpace(columns[position]))
            {
                var revitCategoryId = int.Parse(columns[position].Trim());
                // Queries the service on every row and takes the first category with that Revit
                // id. When there is no match, CategoryId keeps its previous value.
                var category = _categoryService.FindBy(c => c.RevitCategoryId == revitCategoryId).ToList().FirstOrDefault();
                if (category != null)
                {
                    assemblyCode.CategoryId = category.Id;
                }
            }
        }

        public void RevitCategoryIdSetter(DataTreeCode code, string[] columns, int position, string name)
        {
            if (!string.IsNullOrWhiteSpace(columns[position]))
            {
                var revitCategoryId = int.Parse(columns[position].Trim());
                var category = _categoryService.FindBy(c => c.RevitCategoryId == revitCategoryId).ToList().FirstOrDefault();
                if (category != null)
                {
                    code.CategoryId = category.Id;
                }
            }
        }

        public void CategoryIdSetter(AssemblyCode assemblyCode, string[] columns, int position, string name)
        {
            if (!string.IsNullOrWhiteSpace(columns[position]))
            {
                var categoryId = int.Parse(columns[position].Trim());
                // The id is looked up rather than assigned directly, so an id with no matching
                // category leaves CategoryId unset instead of pointing at nothing.
                var category = _categoryService.FindBy(c => c.Id == categoryId).ToList().FirstOrDefault();
                if (category != null)
                {
                    assemblyCode.CategoryId = category.Id;
                }
            }
        }

        public void CategoryIdSetter(DataTreeCode code, string[] columns, int position, string name)
        {
            if (!string.IsNullOrWhiteSpace(columns[position]))
            {
                var categoryId = int.Parse(columns[position].Trim());
                var category = _categoryService.FindBy(c => c.Id == categoryId).ToList().FirstOrDefault();
                if (category != null)
                {
                    code.CategoryId = category.Id;
                }
            }
        }

        public void CategoryNameSetter(AssemblyCode assemblyCode, string[] columns, int position, string name)
        {
            if (!string.IsNullOrWhiteSpace(columns[position]))
            {
                var categoryName = columns[position];
                // The name comparison is made by the service's query with the cell text as given,
                // and the first match wins.
                var category = _categoryService.FindBy(c => c.Name == categoryName).ToList().FirstOrDefault();
                if (category != null)
                {
                    assemblyCode.CategoryId = category.Id;
                }
            }
        }

        public void CategoryNameSetter(DataTreeCode code, string[] columns, int position, string name)
        {
            if (!string.IsNullOrWhiteSpace(columns[position]))
            {
                var categoryName = columns[position];
                var category = _categoryService.FindBy(c => c.Name == categoryName).ToList().FirstOrDefault();
                if (category != null)
                {
                    code.CategoryId = category.Id;
                }
            }
        }

        public void TakeoffQuantitySetter(AssemblyCode code, string[] columns, int position, string name)
        {
            if (!string.IsNullOrWhiteSpace(columns[position]))
            {
                // Kept as trimmed text, not a number, so any value is accepted and written back
                // unchanged.
                code.ExtendedProperties["TakeoffQuantity"] = columns[position].Trim();
            }
        }

        public void TakeoffQuantitySetter(DataTreeCode code, string[] columns, int position, string name)
        {
            if (!string.IsNullOrWhiteSpace(columns[position]))
            {
                code.ExtendedProperties["TakeoffQuantity"] = columns[position].Trim();
            }
        }

        public void UnitCostSetter(AssemblyCode assemblyCode, string[] columns, int position, string name)
        {
            if (!string.IsNullOrWhiteSpace(columns[position]))
            {
                // Invariant culture means "12.5" parses the same on every machine while "12,5"
                // throws. NumberStyles.Float allows a sign, a decimal point, an exponent and
                // surrounding whitespace. The value is stored as a float.
                assemblyCode.ExtendedProperties["UnitCost"] = float.Parse(columns[position].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }

        public void UnitCostSetter(DataTreeCode code, string[] columns, int position, string name)
        {
            if (!string.IsNullOrWhiteSpace(columns[position]))
            {
                // Same parse as the AssemblyCode overload. NumberStyles.Float already tolerates
                // the untrimmed surrounding whitespace.
                code.ExtendedProperties["UnitCost"] = float.Parse(columns[position], NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }

        public void RequiredLodSetter(AssemblyCode assemblyCode, string[] columns, int position, string name)
        {
            // Stored raw and untrimmed, even when blank, so the key is always present once this
            // column exists.
            var value = columns[position];
            assemblyCode.ExtendedProperties["RequiredLOD"] = value;
        }

        public void RequiredLodSetter(DataTreeCode code, string[] columns, int position, string name)
        {
            var value = columns[position];
            code.ExtendedProperties["RequiredLOD"] = value;
        }

        public void CommentsSetter(DataTreeCode code, string[] columns, int position, string name)
        {
            var value = columns[position];
            // Stored raw, like RequiredLOD, and it exists only for data tree codes.
            code.ExtendedProperties["Comments"] = value;
        }

        public void GenericSetter(AssemblyCode assemblyCode, string[] columns, int position, string name)
        {
            // The header name itself becomes the key, so the value keeps whatever header text the
            // caller passed.
            assemblyCode.ExtendedProperties[name] = columns[position];
        }

        public void GenericSetter(DataTreeCode code, string[] columns, int position, string name)
        {
            code.ExtendedProperties[name] = columns[position];
        }

        /// <summary>
        /// Writes the first four columns, and with extended properties the fifth and sixth, in the
        /// same order the parse headers read them, so the line can be parsed back. RequiredLOD and
        /// Comments are never written.
        /// </summary>
        public string ProduceAssemblyCodeLine(AssemblyCode code, bool includeExtendedProperties)
        {
            if (includeExtendedProperties)
            {
                // The category is written as its Revit id rather than its own id, matching the
                // column that RevitCategoryIdSetter reads back. For example, CategoryId 12 whose
                // category has RevitCategoryId 340 writes 340.
                return $"{code.Code}\t{code.Description}\t{code.Level}\t{RevitCategoryIdForOutput(code)}\t{ValueOrEmpty(code.ExtendedProperties, "TakeoffQuantity")}\t{ValueOrEmpty(code.ExtendedProperties, "UnitCost")}\n";
            }

            return $"{code.Code}\t{code.Description}\t{code.Level}\t{RevitCategoryIdForOutput(code)}\n";
        }

        public string ProduceDataTreeCodeLine(DataTreeCode code, bool includeExtendedProperties)
        {
            if (includeExtendedProperties)
            {
                // Same column layout as ProduceAssemblyCodeLine, so a data tree line round-trips
                // through ParseDataTreeCode except for Comments.
                return $"{code.Code}\t{code.Description}\t{code.Level}\t{RevitCategoryIdForOutput(code)}\t{ValueOrEmpty(code.ExtendedProperties, "TakeoffQuantity")}\t{ValueOrEmpty(code.ExtendedProperties, "UnitCost")}\n";
            }

            return $"{code.Code}\t{code.Description}\t{code.Level}\t{RevitCategoryIdForOutput(code)}\n";
        }

        /// <summary>
        /// Returns empty text when the code has no category, when the category is missing from the
        /// cached list, or when it has no Revit id, leaving the column blank.
        /// </summary>
        private string RevitCategoryIdForOutput(AssemblyCode code)
        {
            if (code.CategoryId == null)
            {
                return string.Empty;
            }

            // Searches the cached list, not the service, so repeated output calls do not query
            // again.
            var category = Categories.FirstOrDefault(cat => cat.Id == code.CategoryId.Value);
            if (category == null)
            {
                return string.Empty;
            }

            if (category.RevitCategoryId == null)
            {
                return string.Empty;
            }

            return category.RevitCategoryId.Value.ToString();
        }

        private string RevitCategoryIdForOutput(DataTreeCode code)
        {
            if (code.CategoryId == null)
            {
                return string.Empty;
            }

            // Same lookup as the AssemblyCode overload, against the same cached list.
            var category = Categories.FirstOrDefault(cat => cat.Id == code.CategoryId.Value);
            if (category == null)
            {
                return string.Empty;
            }

            if (category.RevitCategoryId == null)
            {
                return string.Empty;
            }

            return category.RevitCategoryId.Value.ToString();
        }
        /// <summary>
        /// A missing key gives an empty cell, so the column count stays fixed at six.
        /// </summary>
        private string ValueOrEmpty(Dictionary<string, object> extendedProperties, string key)
        {
            if (!extendedProperties.ContainsKey(key))
            {
                return string.Empty;
            }

            // Invariant formatting writes a float such as 12.5 as "12.5" on every machine, which
            // matches what UnitCostSetter parses back.
            return string.Format(CultureInfo.InvariantCulture, "{0}", extendedProperties[key]);
        }
    }
}
