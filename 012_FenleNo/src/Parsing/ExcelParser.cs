/*
 * Builds an OpenXML SpreadsheetML stylesheet with a fixed set of cell formats plus one solid-fill
 * format per colour override, and creates inline-text and numeric cells that refer to those
 * formats by style index. GetStylesheet starts from GetExcelRequiredStylesheet and then appends
 * fonts, fills and cell formats. It records each format's position in the static CellStyleIndex,
 * InstanceCellStyleIndex and ColorInstanceMap dictionaries. Every GetStylesheet call clears or
 * overwrites that shared state, so CellStyleIndexFromColor and CellStyleIndexFromIndex only
 * resolve the overrides passed to the most recent call. CalculateWidthOfString and
 * CalculateMaxWidthOfString estimate column widths from weights assigned to each character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assemble.Domain.Entities.Visualization;
using Assemble.Public.Logging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.Logging;
using Alignment = DocumentFormat.OpenXml.Spreadsheet.Alignment;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using Color = DocumentFormat.OpenXml.Spreadsheet.Color;
using Font = DocumentFormat.OpenXml.Spreadsheet.Font;
using Fonts = DocumentFormat.OpenXml.Spreadsheet.Fonts;
using NumberingFormats = DocumentFormat.OpenXml.Spreadsheet.NumberingFormats;

namespace FenleNo.Parsing
{
    public static class ExcelParser
    {
        /// <summary>
        /// Names the predefined cell formats. The numeric values are only identifiers: a format's
        /// position in the stylesheet, which is what a cell's StyleIndex needs, comes from
        /// CellStyleIndex. CreateNumericCell is the exception, because it matches styleIndex
        /// against a member's value plus one.
        /// </summary>
        public enum CellStyle
        {
            Header14Pt = 0,
            HeaderSlateBlueFillBold = 1,
            BoldGreyFill = 2,
            Invisible = 3,
            DecimalUnlocked = 4,
            IntegerUnlocked = 5,
            BoldDecimal = 6,
            BoldInteger = 7,
            NegativeUnlocked = 8,
            BoldNegative = 9,
            BoldDecimalGreyFill = 10,
            BoldIntegerGreyFill = 11,
            GreyFill = 12,
            BoldText = 13,
            DecimalGreyFill = 14,
            IntegerGreyFill = 15,
            InvisibleGrey = 16,
            BoldNegativeGreyFill = 17,
            BorderOnly = 18,
            GreyForegroundInteger = 19,
            GreyForegroundDecimal = 20,
            GreyForeground = 21,
            BorderRedColor = 22,
            BorderGreenColor = 23,
            BorderOnlyLocked = 24,
            DecimalLocked = 25,
            IntegerLocked = 26,
            NegativeLocked = 27,
            BoldTextUnlocked = 28,
            NoBorderLocked = 29,
            BorderRedColorGreyFill = 30,
            BorderGreenColorGreyFill = 31,
            GreyForegroundDate = 32,
            GreyFillDate = 33,
            BoldGreyFillDate = 34,
            BorderOnlyDate = 35,
            BorderOnlyLockedDate = 36,
            BoldTextDate = 37,
            BoldTextUnlockedDate = 38,
            DateUnlocked = 39
        }

        /// <summary>
        /// Maps each CellStyle to the position of its CellFormat among the stylesheet's cell
        /// formats, which is the value to put in a cell's StyleIndex. Position 0 holds the default
        /// format from GetExcelRequiredStylesheet, so the predefined formats are numbered from 1.
        /// </summary>
        public static readonly Dictionary<CellStyle, int> CellStyleIndex = new Dictionary<CellStyle, int>();

        // Dictionary to get attribute cellStyleIndex for cellStyle of cell with TreeNodePath index
        public static readonly Dictionary<string, int> InstanceCellStyleIndex = new Dictionary<string, int>();

        // This dictionary is used to store the distinct color in the color mix chart
        // The key will store the RGB color and the value will store the first instance of the combination which has the color applied
        public static readonly Dictionary<int, string> ColorInstanceMap = new Dictionary<int, string>();

        /// <summary>
        /// Used only by CalculateMaxWidthOfString, to log a width estimate that threw.
        /// </summary>
        private static readonly Microsoft.Extensions.Logging.ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// Gives CellStyleIndex starting values as soon as the class is first touched, so lookups
        /// return something before any stylesheet is built. GetStylesheet later reassigns all 40
        /// CellStyle members from its own append order.
        /// </summary>
        static ExcelParser()
        {
            // Starts at 1 because position 0 of the cell formats is taken by the default format.
            var styleIndex = 1;
            CellStyleIndex[CellStyle.Header14Pt] = styleIndex++;
            CellStyleIndex[CellStyle.HeaderSlateBlueFillBold] = styleIndex++;
            CellStyleIndex[CellStyle.BoldGreyFill] = styleIndex++;
            CellStyleIndex[CellStyle.Invisible] = styleIndex++;
            CellStyleIndex[CellStyle.DecimalUnlocked] = styleIndex++;
            CellStyleIndex[CellStyle.IntegerUnlocked] = styleIndex++;
            CellStyleIndex[CellStyle.BoldDecimal] = styleIndex++;
            CellStyleIndex[CellStyle.BoldInteger] = styleIndex++;
            CellStyleIndex[CellStyle.NegativeUnlocked] = styleIndex++;
            CellStyleIndex[CellStyle.BoldNegative] = styleIndex++;
            CellStyleIndex[CellStyle.BoldDecimalGreyFill] = styleIndex++;
            CellStyleIndex[CellStyle.BoldIntegerGreyFill] = styleIndex++;
            CellStyleIndex[CellStyle.GreyFill] = styleIndex++;
            CellStyleIndex[CellStyle.BoldText] = styleIndex++;
            CellStyleIndex[CellStyle.DecimalGreyFill] = styleIndex++;
            CellStyleIndex[CellStyle.IntegerGreyFill] = styleIndex++;
            CellStyleIndex[CellStyle.InvisibleGrey] = styleIndex++;
            CellStyleIndex[CellStyle.BoldNegativeGreyFill] = styleIndex++;
            CellStyleIndex[CellStyle.BorderOnly] = styleIndex++;
            CellStyleIndex[CellStyle.BorderRedColor] = styleIndex++;
            CellStyleIndex[CellStyle.BorderGreenColor] = styleIndex++;
            CellStyleIndex[CellStyle.GreyForegroundInteger] = styleIndex++;
            CellStyleIndex[CellStyle.GreyForegroundDecimal] = styleIndex++;
            CellStyleIndex[CellStyle.GreyForeground] = styleIndex++;
            CellStyleIndex[CellStyle.BorderOnlyLocked] = styleIndex++;
            CellStyleIndex[CellStyle.DecimalLocked] = styleIndex++;
            CellStyleIndex[CellStyle.IntegerLocked] = styleIndex++;
            CellStyleIndex[CellStyle.NegativeLocked] = styleIndex++;
            CellStyleIndex[CellStyle.BoldTextUnlocked] = styleIndex++;
            CellStyleIndex[CellStyle.NoBorderLocked] = styleIndex;
            CellStyleIndex[CellStyle.BorderRedColorGreyFill] = styleIndex++;
            CellStyleIndex[CellStyle.BorderGreenColorGreyFill] = styleIndex;
            CellStyleIndex[CellStyle.GreyForegroundDate] = styleIndex++;
            CellStyleIndex[CellStyle.GreyFillDate] = styleIndex++;
            CellStyleIndex[CellStyle.BoldGreyFillDate] = styleIndex++;
            CellStyleIndex[CellStyle.BorderOnlyDate] = styleIndex++;
            CellStyleIndex[CellStyle.BorderOnlyLockedDate] = styleIndex++;
            CellStyleIndex[CellStyle.BoldTextDate] = styleIndex++;
            CellStyleIndex[CellStyle.BoldTextUnlockedDate] = styleIndex++;
            CellStyleIndex[CellStyle.DateUnlocked] = styleIndex++;
        }

        #region Stylesheets

        /// <summary>
        /// Builds the base stylesheet: one default font, the two fills Excel reserves at positions
        /// 0 and 1 (none and gray125), an empty border at 0, a thin black border at 1, and one
        /// default cell format. GetStylesheet appends to these lists. The ids it hard-codes (FillId
        /// 2 and 3, BorderId 1, FontId 1 and up) therefore assume exactly this content and order.
        /// </summary>
        public static Stylesheet GetExcelRequiredStylesheet()
        {
            const string x14AcNamespaceDeclarationPrefix = "x14ac";

            // Marks the x14ac prefix as ignorable through markup compatibility, so readers that do
            // not know that namespace can still load the part. The prefix and the mc namespace
            // must also be declared, which the next two lines do.
            var ss = new Stylesheet { MCAttributes = new MarkupCompatibilityAttributes { Ignorable = x14AcNamespaceDeclarationPrefix } };

            ss.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006");
            ss.AddNamespaceDeclaration(x14AcNamespaceDeclarationPrefix, "http://schemas.microsoft.com/office/spreadsheetml/2009/9/ac");

            // The Count values set here are provisional; fills and borders are recounted from
            // their children before the method returns.
            var fills = new Fills { Count = 2 };
            fills.AppendChild(new Fill { PatternFill = new PatternFill { PatternType = PatternValues.None } });
            fills.AppendChild(new Fill { PatternFill = new PatternFill { PatternType = PatternValues.Gray125 } });

            var fonts = new Fonts { Count = 1 };
            fonts.AppendChild(new Font { FontName = new FontName { Val = "Calibri" }, FontSize = new FontSize { Val = 11 }, FontScheme = new FontScheme { Val = FontSchemeValues.Minor }, FontFamilyNumbering = new FontFamilyNumbering { Val = 2 } });

            var borders = new Borders { Count = 1 };
            // Border 0 is empty. Border 1, appended next, draws thin black lines on all four sides
            // and is the BorderId used by most formats in GetStylesheet.
            borders.AppendChild(new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder()));
            borders.AppendChild(new Border(
                new LeftBorder(new Color { Rgb = "FF000000" }) { Style = BorderStyleValues.Thin },
                new RightBorder(new Color { Rgb = "FF000000" }) { Style = BorderStyleValues.Thin },
                new TopBorder(new Color { Rgb = "FF000000" }) { Style = BorderStyleValues.Thin },
                new BottomBorder(new Color { Rgb = "FF000000" }) { Style = BorderStyleValues.Thin },
                new DiagonalBorder()));

            //these cell format values need to be good
            var cellFormats = new CellFormats { Count = 1 };
            // Format 0 is what any cell without a StyleIndex gets; it uses the thin border 1.
            cellFormats.AppendChild(new CellFormat { FontId = 0, FillId = 0, BorderId = 1 });
            // Count must agree with the number of child elements actually written, so it is
            // recomputed from the children rather than trusted from the initializer.
            cellFormats.Count = (uint)cellFormats.Count();

            fills.Count = (uint)fills.Count();
            borders.Count = (uint)borders.Count();

            // Appended in the schema order fonts, fills, borders, cell formats. GetStylesheet
            // later inserts numbering formats in front of fonts.
            ss.AppendChild(fonts);
            ss.AppendChild(fills);
            ss.AppendChild(borders);
            ss.AppendChild(cellFormats);

            return ss;
        }

        /// <summary>
        /// Builds the stylesheet with the predefined cell styles and one cell style per color override.
        /// </summary>
        /// <param name="colorOverrides"></param>
        /// <returns></returns>
        public static Stylesheet GetStylesheet(List<TreeAwareColorOverride> colorOverrides = null)
        {
            // Both maps describe only this stylesheet's overrides. Entries left from an earlier
            // call could name positions that hold different formats in the new stylesheet.
            InstanceCellStyleIndex.Clear();
            ColorInstanceMap.Clear();

            //this is the required start for excelParsers
            var ss = GetExcelRequiredStylesheet();
            // Fonts appended below get ids 1 to 6 after default font 0: 14pt bold, bold white,
            // bold, bold with colour FFF5F5F5, and three colour-only fonts FFB4B2B3, FFFF0000 and
            // FF008000. Every FontId in the cell formats below refers to a position in this list.
            var fonts = ss.GetFirstChild<Fonts>();
            fonts.AppendChild(new Font
            {
                FontName = new FontName { Val = "Calibri" },
                Bold = new Bold(),
                FontSize = new FontSize { Val = 14 },
                FontScheme = new FontScheme { Val = FontSchemeValues.Minor },
                FontFamilyNumbering = new FontFamilyNumbering { Val = 2 }
            });
            //Header font bold white
            fonts.AppendChild(new Font
            {
                FontName = new FontName { Val = "Calibri" },
                Bold = new Bold(),
                Color = new Color { Rgb = "FFFFFFFF" },
                FontSize = new FontSize { Val = 11 },
                FontScheme = new FontScheme { Val = FontSchemeValues.Minor },
                FontFamilyNumbering = new FontFamilyNumbering { Val = 2 }
            });
            //Bold
            fonts.AppendChild(new Font
            {
                FontName = new FontName { Val = "Calibri" },
                Bold = new Bold(),
                FontSize = new FontSize { Val = 11 },
                FontScheme = new FontScheme { Val = FontSchemeValues.Minor },
                FontFamilyNumbering = new FontFamilyNumbering { Val = 2 }
            });

            //Bold
            fonts.AppendChild(new Font
            {
                FontName = new FontName { Val = "Calibri" },
                Bold = new Bold(),
                Color = new Color { Rgb = "FFF5F5F5" },
                FontSize = new FontSize { Val = 11 },
                FontScheme = new FontScheme { Val = FontSchemeValues.Minor },
                FontFamilyNumbering = new FontFamilyNumbering { Val = 2 }
            });

            //Disabled Font Color
            fonts.AppendChild(new Font
            {
                Color = new Color { Rgb = "FFB4B2B3" }
            });

            //Negative Value Red Color
            fonts.AppendChild(new Font
            {
                Color = new Color { Rgb = "FFFF0000" }
            });

            //Positive Value Green Color
            fonts.AppendChild(new Font
            {
                Color = new Color { Rgb = "FF008000" }
            });

            // Recounted after all fonts are in, so the attribute matches the seven fonts written.
            fonts.Count = (uint)fonts.Count();

            //Added for interactive color Override
            var fills = ss.GetFirstChild<Fills>();
            // Fill 2, solid FF4F81BD, is referenced only by the HeaderSlateBlueFillBold format.
            fills.AppendChild(new Fill(
               new PatternFill(
                    new ForegroundColor { Rgb = "FF4F81BD" }
               ) { PatternType = PatternValues.Solid }
            ));

            // Fill 3, solid FFF5F5F5, is the FillId 3 used by every format whose name contains
            // GreyFill, and also by InvisibleGrey.
            fills.AppendChild(new Fill
            {
                PatternFill = new PatternFill(
                    new ForegroundColor { Rgb = "FFF5F5F5" }
                )
                {
                    PatternType = PatternValues.Solid
                }
            });

            // Records the fill id given to each override, keyed by TreeNodePath, so the second
            // override loop can point a cell format at it. Fills 0 to 3 already exist, so the
            // first override receives fill 4, the second fill 5, and so on.
            var overrideColorIndex = new Dictionary<string, int>();

            if (colorOverrides != null)
            {
                foreach (var colorOverride in colorOverrides)
                {
                    // fills.Count() is read before the new fill is appended, so it equals the id
                    // that fill is about to receive. A repeated TreeNodePath makes Dictionary.Add
                    // throw ArgumentException, so the override paths must be distinct.
                    overrideColorIndex.Add(colorOverride.TreeNodePath, fills.Count());

                    // Add color to mapping
                    int color = RgbToInt(colorOverride);
                    // Only the first override of a given RGB is recorded. Later overrides with the
                    // same colour still get their own fill and format, but CellStyleIndexFromColor
                    // resolves that colour to the first override's format.
                    if (!ColorInstanceMap.ContainsKey(color))
                    {
                        ColorInstanceMap.Add(RgbToInt(colorOverride), colorOverride.TreeNodePath);
                    }

                    // Each override gets a separate solid fill, even when the colour repeats,
                    // because its cell format is looked up by TreeNodePath rather than by colour.
                    fills.Append(new Fill
                    {
                        PatternFill = new PatternFill
                        {
                            ForegroundColor = new ForegroundColor { Rgb = RgbToHex(colorOverride) },
                            PatternType = PatternValues.Solid
                        }
                    });
                }
            }

            // Update the fill count
            fills.Count = (uint)fills.Count();

            var cellFormats = ss.GetFirstChild<CellFormats>();
            // styleIndex is the position the next appended format will take. Each CellStyleIndex
            // assignment directly follows its AppendChild, so the stored value is that format's
            // position. Keep every append and its assignment together if the order is changed.
            var styleIndex = 1;

            // Header14Pt is position 1 and sets only the 14pt bold font 1, with no border or fill.
            cellFormats.AppendChild(new CellFormat
            {
                FontId = 1
            });
            //Header title 14Pt
            CellStyleIndex[CellStyle.Header14Pt] = styleIndex++;

            // White bold font 2 on fill 2 with the thin border; wrapping is enabled and shrinking
            // is disabled, so long headers grow in height instead of shrinking.
            cellFormats.AppendChild(new CellFormat
            {
                FontId = 2,
                FillId = 2,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = false },
                ApplyAlignment = true
            });
            //HeaderSlateBlueFillBold
            CellStyleIndex[CellStyle.HeaderSlateBlueFillBold] = styleIndex++;

            // BoldGreyFill combines bold font 3 with the grey fill 3. Most formats from here on
            // top-align and both wrap and shrink text.
            cellFormats.AppendChild(new CellFormat
            {
                FontId = 3,
                FillId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //bold grey fill
            CellStyleIndex[CellStyle.BoldGreyFill] = styleIndex++;

            // Invisible uses the bold white font 2 with no fill, so text in these cells shows
            // white on the default background.
            cellFormats.AppendChild(new CellFormat
            {
                FontId = 2,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //Invisible
            CellStyleIndex[CellStyle.Invisible] = styleIndex++;

            // Number format 4 is the built-in #,##0.00 and 3, used next, is the built-in #,##0.
            // Built-in ids need no NumberingFormat entry, unlike the custom 165 and 166 defined at
            // the end.
            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 4,
                BorderId = 1,
                ApplyProtection = false,
                Protection = new Protection { Locked = false },
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //unlocked-decimal
            CellStyleIndex[CellStyle.DecimalUnlocked] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 3,
                BorderId = 1,
                ApplyProtection = false,
                Protection = new Protection { Locked = false },
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //Unlocked-integer
            CellStyleIndex[CellStyle.IntegerUnlocked] = styleIndex++;

            // The bold numeric formats reuse the number formats of the unlocked ones, with font 3
            // and no Protection element.
            cellFormats.AppendChild(new CellFormat
            {
                FontId = 3,
                NumberFormatId = 4,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BoldDecimal
            CellStyleIndex[CellStyle.BoldDecimal] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                FontId = 3,
                NumberFormatId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //Bold-integer
            CellStyleIndex[CellStyle.BoldInteger] = styleIndex++;

            // 165 is the custom format defined at the end of this method; every Negative style
            // uses it.
            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 165,
                BorderId = 1,
                ApplyProtection = false,
                Protection = new Protection { Locked = false },
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //unlocked-negative
            CellStyleIndex[CellStyle.NegativeUnlocked] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                FontId = 3,
                NumberFormatId = 165,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //Bold-negative
            CellStyleIndex[CellStyle.BoldNegative] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                FontId = 3,
                NumberFormatId = 4,
                FillId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BoldDecimalGreyFill
            CellStyleIndex[CellStyle.BoldDecimalGreyFill] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                FontId = 3,
                NumberFormatId = 3,
                FillId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //Bold-integerGreyFill
            CellStyleIndex[CellStyle.BoldIntegerGreyFill] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                FillId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //GreyFill
            CellStyleIndex[CellStyle.GreyFill] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                FontId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BoldText
            CellStyleIndex[CellStyle.BoldText] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 4,
                FillId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //GrayFill-decimal
            CellStyleIndex[CellStyle.DecimalGreyFill] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 3,
                FillId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //GrayFill-integer
            CellStyleIndex[CellStyle.IntegerGreyFill] = styleIndex++;

            cellFormats.Count = (uint)cellFormats.Count();

            cellFormats.AppendChild(new CellFormat
            {
                FontId = 4,
                FillId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //invisible-grey
            CellStyleIndex[CellStyle.InvisibleGrey] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                FontId = 3,
                NumberFormatId = 165,
                FillId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //Bold-negative grey fill
            CellStyleIndex[CellStyle.BoldNegativeGreyFill] = styleIndex++;

            // BorderOnly and BorderOnlyLocked, like the other Unlocked and Locked pairs below,
            // differ only in the Protection element with Locked false and its ApplyProtection
            // flag.
            cellFormats.AppendChild(new CellFormat
            {
                BorderId = 1,
                ApplyProtection = false,
                Protection = new Protection { Locked = false },
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //border only
            CellStyleIndex[CellStyle.BorderOnly] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                BorderId = 1,
                FontId = 6,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BorderRedColor
            CellStyleIndex[CellStyle.BorderRedColor] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                BorderId = 1,
                FontId = 7,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BorderGreenColor
            CellStyleIndex[CellStyle.BorderGreenColor] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                BorderId = 1,
                NumberFormatId = 3,
                FontId = 5,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //GreyForeground-integer
            CellStyleIndex[CellStyle.GreyForegroundInteger] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                BorderId = 1,
                NumberFormatId = 4,
                FontId = 5,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //GreyForeground-decimal
            CellStyleIndex[CellStyle.GreyForegroundDecimal] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                BorderId = 1,
                FontId = 5,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //GreyForeground
            CellStyleIndex[CellStyle.GreyForeground] = styleIndex++;

            // With no Protection element this format keeps the default locked state, so sheet
            // protection covers these cells.
            cellFormats.AppendChild(new CellFormat
            {
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BorderOnlyLocked
            CellStyleIndex[CellStyle.BorderOnlyLocked] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 4,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //locked-decimal
            CellStyleIndex[CellStyle.DecimalLocked] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //locked-integer
            CellStyleIndex[CellStyle.IntegerLocked] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 165,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //locked-negative
            CellStyleIndex[CellStyle.NegativeLocked] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                FontId = 3,
                BorderId = 1,
                ApplyProtection = false,
                Protection = new Protection { Locked = false },
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BoldTextUnlocked
            CellStyleIndex[CellStyle.BoldTextUnlocked] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                BorderId = 1,
                FillId = 3,
                FontId = 6,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BorderRedColorGreyFill
            CellStyleIndex[CellStyle.BorderRedColorGreyFill] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                BorderId = 1,
                FontId = 7,
                FillId = 3,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BorderGreenColorGreyFill
            CellStyleIndex[CellStyle.BorderGreenColorGreyFill] = styleIndex++;

            // The date formats use custom number format 166 and set ApplyNumberFormat, which none
            // of the numeric formats above set.
            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 166,
                ApplyNumberFormat = true,
                BorderId = 1,
                FontId = 5,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //GreyForegroundDate
            CellStyleIndex[CellStyle.GreyForegroundDate] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 166,
                ApplyNumberFormat = true,
                FillId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //GrayFill-date
            CellStyleIndex[CellStyle.GreyFillDate] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 166,
                ApplyNumberFormat = true,
                FontId = 3,
                FillId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BoldGrayFill-date
            CellStyleIndex[CellStyle.BoldGreyFillDate] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 166,
                ApplyNumberFormat = true,
                BorderId = 1,
                ApplyProtection = false,
                Protection = new Protection { Locked = false },
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BorderOnly-date
            CellStyleIndex[CellStyle.BorderOnlyDate] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 166,
                ApplyNumberFormat = true,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BorderOnlyLocked-date
            CellStyleIndex[CellStyle.BorderOnlyLockedDate] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 166,
                ApplyNumberFormat = true,
                FontId = 3,
                BorderId = 1,
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BoldText-date
            CellStyleIndex[CellStyle.BoldTextDate] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 166,
                ApplyNumberFormat = true,
                FontId = 3,
                BorderId = 1,
                ApplyProtection = false,
                Protection = new Protection { Locked = false },
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //BoldTextUnlocked-date
            CellStyleIndex[CellStyle.BoldTextUnlockedDate] = styleIndex++;

            cellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = 166,
                ApplyNumberFormat = true,
                BorderId = 1,
                ApplyProtection = false,
                Protection = new Protection { Locked = false },
                Alignment = new Alignment { WrapText = true, ShrinkToFit = true, Vertical = VerticalAlignmentValues.Top }
            });
            //DateUnlocked
            CellStyleIndex[CellStyle.DateUnlocked] = styleIndex++;

            // NoBorderLocked is appended after the date formats, so it takes position 40, the last
            // predefined one. It sets only bold font 3, with no border. Colour-override formats
            // follow from position 41.
            cellFormats.AppendChild(new CellFormat
            {
                FontId = 3
            });

            //NoBorderLocked
            CellStyleIndex[CellStyle.NoBorderLocked] = styleIndex++;

            // Added triggers styles
            if (colorOverrides != null)
            {
                // Adds one format per override, in list order, each combining the thin border with
                // that override's fill. Its position is stored under the TreeNodePath, so with
                // three overrides they get 41, 42 and 43. With no overrides nothing is added and
                // both lookup maps stay empty.
                foreach (var colorOverride in colorOverrides)
                {
                    cellFormats.AppendChild(new CellFormat
                    {
                        BorderId = 1,
                        FillId = (uint)overrideColorIndex[colorOverride.TreeNodePath]
                    });

                    // Getting and saving the index of the colored cell formats
                    InstanceCellStyleIndex.Add(colorOverride.TreeNodePath, styleIndex++);
                }
            }

            //this is the required ending for the excelParsers

            var numberingFormats = new NumberingFormats();
            // Custom ids must lie above the built-in range, hence 165 and 166. 165 has three
            // sections: positives in palette colour 10, negatives in red parentheses, then zero.
            // The _) in the first and third sections reserves the width of a closing parenthesis,
            // so positives and zeros line up with bracketed negatives.
            numberingFormats.AppendChild(new NumberingFormat
            {
                NumberFormatId = 165,
                FormatCode = "[Color10]#,##0.00_);[Red]\\(#,##0.00\\);#,##0.00_)"
            });

            // Month, day, four-digit year and 12-hour time with AM/PM; the backslash-escaped
            // spaces are literal.
            numberingFormats.AppendChild(new NumberingFormat
            {
                NumberFormatId = 166,
                FormatCode = "mm/dd/yyyy\\ h:mm\\ AM/PM"
            });

            numberingFormats.Count = (uint)numberingFormats.Count();

            // The schema requires numFmts to come before fonts inside the stylesheet, so the
            // element is inserted in front of fonts rather than appended.
            ss.InsertBefore(numberingFormats, fonts);

            return ss;
        }


        /// <summary>
        /// This one creates a cell with a defined cell style.
        /// Please be aware of https://support.microsoft.com/en-us/office/create-a-custom-number-format-78f2a361-936b-4c03-8772-09fab54be7f4
        /// when creating cells that shall be created using the NumberFormat method.
        /// </summary>
        /// <param name="column"></param>
        /// <param name="row"></param>
        /// <param name="text"></param>
        /// <param name="styleIndex"></param>
        /// <returns></returns>
        public static Cell CreateTextCell(string column, int row, string text, int? styleIndex = null)
        {
            // Inline strings keep the text inside the cell, so no shared string table is needed.
            // The reference is column plus row: column "C" and row 7 give "C7". The column letters
            // are not checked.
            var cell = new Cell
            {
                DataType = CellValues.InlineString,
                CellReference = column + row
            };

            // A null styleIndex leaves the attribute off, and the cell then uses default format 0.
            if (styleIndex != null)
                cell.StyleIndex = (uint)(int)styleIndex;

            // AppendChild returns the element it appended, so iString is the node now inside the
            // cell, and the Text goes under it.
            var iString = cell.AppendChild(new InlineString());
            var t = new Text { Text = text };
            iString.AppendChild(t);
            return cell;
        }

        /// <summary>
        /// Formats number as text according to the format styleIndex names, then writes it as a
        /// Number cell. A null number gives an empty value in every branch.
        /// </summary>
        public static Cell CreateNumericCell(string column, int row, decimal? number, int? styleIndex = null)
        {
            string value;
            switch (styleIndex)
            {
                // Each case label is the enum value plus one, which for these eight styles equals
                // the position GetStylesheet assigns them. For example, DecimalUnlocked 4 becomes
                // 5, DecimalLocked 25 becomes 26 and IntegerLocked 26 becomes 27. Any other index,
                // including null, takes the default branch.
                case (int)CellStyle.DecimalUnlocked + 1:
                case (int)CellStyle.BoldDecimal + 1:
                case (int)CellStyle.BoldDecimalGreyFill + 1:
                case (int)CellStyle.DecimalLocked + 1:
                    // "#.##" uses the invariant culture, so the decimal separator is the "." that
                    // the cell value expects. A value of 0 formats as an
                    // empty string.
                    value = number.HasValue ? number.Value.ToString("#.##", CultureInfo.InvariantCulture) : string.Empty;
                    break;
                case (int)CellStyle.IntegerUnlocked + 1:
                case (int)CellStyle.BoldInteger + 1:
                case (int)CellStyle.BoldIntegerGreyFill + 1:
                case (int)CellStyle.IntegerLocked + 1:
                    // "#" rounds to a whole number and drops zero: 2.5m gives "3", 1234.4m gives
                    // "1234", and 0 gives an empty string. It uses the current culture, but with
                    // no separators in the pattern only the minus sign comes from the culture.
                    value = number.HasValue ? number.Value.ToString("#") : string.Empty;
                    break;
                default:
                    // Keeps the decimal's full precision and scale with "." as the separator, so
                    // 1.50m gives "1.50" and -3m gives "-3".
                    value = number.HasValue ? number.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
                    break;
            }

            // DataType Number tells readers to parse the CellValue text as a number, which is why
            // the branches above avoid culture-specific separators.
            var cell = new Cell
            {
                DataType = CellValues.Number,
                CellReference = column + row
            };

            if (styleIndex != null)
                cell.StyleIndex = (uint)(int)styleIndex;

            // An empty string, from a null number or from zero in the rounded branches, writes an
            // empty value element.
            var cellValue = new CellValue { Text = value };
            cell.AppendChild(cellValue);
            return cell;
        }

        /// <summary>
        /// Keeps a running maximum for a column width: it returns the larger of current and the
        /// estimated width of value's text. Calling it for each cell of a column, feeding back the
        /// result, leaves the widest estimate. A null value becomes an empty string, which rates 1.
        /// </summary>
        public static double CalculateMaxWidthOfString(object value, double current)
        {
            var text = value == null ? string.Empty : value.ToString();

            try
            {
                var textWidth = CalculateWidthOfString(text);
                return textWidth > current ? textWidth : current;
            }
            catch (Exception e)
            {
                // On any exception the estimate is discarded and current is returned unchanged, so
                // the column keeps the width found so far.
                Logger.LogWarning(e, $"Error calculating width for string: {text}. Using default width.");
                return current;
            }
        }

        /// <summary>
        /// Estimates a width in Excel column units from pixel weights per character: whitespace
        /// 3.5, W, M, m and w 10, i, l, t, f, j and r 4, digits and everything else 7. For "Total
        /// 12", T 7, o 7, t 4, a 7, l 4, the space 3.5, and 1 and 2 at 7 each sum to 46.5. Adding
        /// 10 gives 56.5, and (56.5 - 12 + 5) / 7 + 1 ≈ 8.07.
        /// </summary>
        public static double CalculateWidthOfString(string text)
        {
            // Null or empty text returns 1, the same one-unit minimum CalculateMaxWidthOfString
            // gets for a null value.
            if (string.IsNullOrEmpty(text))
                return 1;

            double textWidth = 0;

            foreach (var ch in text)
            {
                if (char.IsWhiteSpace(ch))
                    textWidth += 3.5;
                else if (char.IsDigit(ch))
                    textWidth += 7;
                else if ("WMmw".Contains(ch))
                    textWidth += 10;
                else if ("iltfjr".Contains(ch))
                    textWidth += 4;
                else
                    textWidth += 7;
            }

            var adjustedTextWidth = textWidth + 10;
            var maxDigitWidth = 12;
            var padding = 5;

            // The added 10, the subtracted 12 and the added 5 give a net +3 before dividing by 7.
            // A lone "i" gives (4 + 10 - 12 + 5) / 7 + 1 = 2.
            return ((adjustedTextWidth - maxDigitWidth + padding) / 7) + 1;
        }

        /// <summary>
        /// Builds the ARGB string SpreadsheetML expects: an opaque FF alpha, then two uppercase hex
        /// digits per channel. Red 79, Green 129 and Blue 189 give "FF4F81BD".
        /// </summary>
        public static string RgbToHex(ColorOverride color)
        {
            string r  = color.Red.ToString("X2");
            string g = color.Green.ToString("X2");
            string b = color.Blue.ToString("X2");

            return string.Format("FF{0}{1}{2}", r, g, b); // ARGB (Excel)
        }


        /// <summary>
        /// Parses an "r,g,b" string and packs it as r·65536 + g·256 + b, the same packing RgbToInt
        /// uses, so both produce the same ColorInstanceMap key. "79,129,189" gives 5177344 + 33024
        /// + 189 = 5210557. int.Parse allows surrounding spaces, so "79, 129, 189" also works.
        /// Fewer than three parts throws IndexOutOfRangeException, non-numeric parts throw
        /// FormatException, and parts after the third are ignored.
        /// </summary>
        public static int RgbStringToInt(string colors)
        {
            string[] values = colors.Split(',');

            int r = int.Parse(values[0]);
            int g = int.Parse(values[1]);
            int b = int.Parse(values[2]);

            return (r << 16) + (g << 8) + b;
        }

        /// <summary>
        /// Uses the same shifts as RgbStringToInt. With every channel in 0 to 255, each colour gets
        /// a distinct key.
        /// </summary>
        public static int RgbToInt(ColorOverride color)
        {
            return (color.Red << 16) + (color.Green << 8) + color.Blue;
        }

        /// <summary>
        /// Resolves an "r,g,b" string to the cell format of the first override that used that
        /// colour, going through ColorInstanceMap and then InstanceCellStyleIndex. Returns -1 when
        /// the colour was not among the overrides of the latest GetStylesheet call. Parse errors
        /// from RgbStringToInt are not caught here and reach the caller.
        /// </summary>
        public static int CellStyleIndexFromColor(string colors)
        {
            int colorint = RgbStringToInt(colors);

            if (!ColorInstanceMap.ContainsKey(colorint))
            {
                return -1;
            }

            string treeNodePath = ColorInstanceMap[colorint];

            // Returns -1 instead of throwing when the recorded path has no stored format.
            if (!InstanceCellStyleIndex.ContainsKey(treeNodePath))
            {
                return -1;
            }
            else
            {
                return InstanceCellStyleIndex[treeNodePath];
            }
        }

        /// <summary>
        /// Looks up the format of the override whose TreeNodePath equals the trimmed input; the
        /// default dictionary comparer makes the match exact and case-sensitive. Null input, the
        /// "&lt;MultipleValues&gt;" marker and unknown paths all return -1, the same not-found
        /// value CellStyleIndexFromColor uses.
        /// </summary>
        public static int CellStyleIndexFromIndex(string index)
        {
            if (index is null)
            {
                return -1;
            }
            else
            {
                // Trimming happens before the marker check, so " <MultipleValues> " is rejected as
                // well.
                index = index.Trim();
            }

            if (index == "<MultipleValues>")
            {
                return -1;
            }

            if (!InstanceCellStyleIndex.ContainsKey(index))
            {
                return -1;
            }
            else
            {
                return InstanceCellStyleIndex[index];
            }
        }
        #endregion
    }
}
