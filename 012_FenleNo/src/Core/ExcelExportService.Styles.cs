/*
 * Chooses cell style indexes and builds color cells for takeoff rows in an OpenXML spreadsheet
 * export. Style choice depends on row flags: group rows get grey fill, type properties and
 * instance rows get their own variants, and the lock flag picks locked or unlocked styles.
 * Quantities with unit "EA" get integer formats and all other units get decimal formats. Every
 * style lookup goes through the shared _cellStyleIndex map keyed by CellStyle, while the
 * stylesheets themselves come from ExcelParser. The color cell helpers append one cell to the
 * given Row, using the column letter derived from columnIndex.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Transactions;
using Assemble.AssemblyDb.Lib;
using Assemble.AssemblyDb.Lib.Infrastructure;
using Assemble.AssemblyDb.Lib.Repositories;
using Assemble.Common;
using Assemble.Common.Attributes;
using Assemble.Common.Authentication;
using Assemble.Common.Azure;
using Assemble.Common.Caching;
using Assemble.Common.Data.Core.DbTools.Interfaces;
using Assemble.Common.Data.Core.Repository.Interfaces.Base;
using Assemble.Common.Dto;
using Assemble.Common.Enums;
using Assemble.Common.Environment;
using Assemble.Common.Extensions;
using Assemble.Common.Identity;
using Assemble.Common.Interfaces;
using Assemble.Common.Logging.Interfaces;
using Assemble.Common.Services.Encryption;
using Assemble.Common.Types;
using Assemble.Common.Utility;
using Assemble.Common.Utility.Constants;
using Assemble.Dto.Contracts.Core;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.AssemblyDatabase;
using Assemble.Domain.Entities.Department;
using Assemble.Domain.Entities.Dtos;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities.Visualization;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Services;
using Assemble.Entities.DataTransferObject;
using Assemble.Entities.DataTransferObject.AssemblyDb;
using Assemble.Entities.DataTransferObject.AssemblyDb.Requirement;
using Assemble.Entities.DataTransferObject.Audit;
using Assemble.Entities.DataTransferObject.Authentication;
using Assemble.Entities.DataTransferObject.Backlog;
using Assemble.Entities.DataTransferObject.BimFile;
using Assemble.Entities.DataTransferObject.Bookmarks;
using Assemble.Entities.DataTransferObject.Builder;
using Assemble.Entities.DataTransferObject.Common;
using Assemble.Entities.DataTransferObject.Condition;
using Assemble.Entities.DataTransferObject.Contracts;
using Assemble.Entities.DataTransferObject.Deployment;
using Assemble.Entities.DataTransferObject.Department;
using Assemble.Entities.DataTransferObject.Dtos;
using Assemble.Entities.DataTransferObject.GeopositionedModelCollection;
using Assemble.Entities.DataTransferObject.IfcFile;
using Assemble.Entities.DataTransferObject.IO;
using Assemble.Entities.DataTransferObject.Project;
using Assemble.Entities.DataTransferObject.Schema;
using Assemble.Entities.DataTransferObject.Takeoff;
using Assemble.Entities.DataTransferObject.Validation;
using Assemble.Entities.DataTransferObject.Visualization;
using Assemble.Entities.DataTransferObject.Visualization.SettingsTemplates.Public;
using Assemble.Entities.DataTransferObject.Visualization.Values;
using Assemble.Entities.Exceptions;
using Assemble.Entities.Metadata;
using Assemble.Hub.Dto;
using Assemble.PublicInterfaces.Department;
using Assemble.PublicInterfaces.Gis;
using Assemble.PublicInterfaces.Project;
using Assemble.PublicInterfaces.Session;
using Assemble.PublicInterfaces.User;
using FenleNo.Interfaces;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.AspNetCore.Http;
using Microsoft.CSharp.RuntimeBinder;
using NCalc;
using Newtonsoft.Json;
using ExcelParser = FenleNo.Parsing.ExcelParser;
using CellStyle = FenleNo.Parsing.ExcelParser.CellStyle;

namespace FenleNo.Core;

public partial class ExcelExportService : IExcelExportService
{
	/// <summary>
	/// Adds the color-override cell for a takeoff row. Checks run in order: a stored instance style
	/// first, then the row's own ColorOverrides value, then an empty override.
	/// </summary>
	private int AddColorOverrideCell(int rowNumber, Row row, ref int columnIndex, ITakeoff takeoff)
	{
		// An instance row with an Id whose TreeNodePath already has an entry in
		// ExcelParser.InstanceCellStyleIndex is styled by that path, not by its ColorOverrides
		// text.
		if (takeoff.IsInstance && takeoff.Id != null && ExcelParser.InstanceCellStyleIndex.ContainsKey(takeoff.TreeNodePath))
		{
			row.AppendChild(CreateColorOverrideCell(GetExcelColumnName(columnIndex), rowNumber, takeoff.IsGroup, takeoff.TreeNodePath));
		}
		else if (takeoff["ColorOverrides"].Value != null && takeoff["ColorOverrides"].Value != "<MultipleValues>")
		{
			// A group whose children disagree reports "<MultipleValues>", so that text is skipped
			// and never written as a color.
			row.AppendChild(CreateColorOverrideCell(GetExcelColumnName(columnIndex), rowNumber, takeoff["ColorOverrides"].Value));
		}
		else
		{
			// The fallback passes null, so the cell carries no override; only the group flag
			// shapes it.
			row.AppendChild(CreateColorOverrideCell(GetExcelColumnName(columnIndex), rowNumber, takeoff.IsGroup, null));
		}
		return columnIndex;
	}

	/// <summary>
	/// Writes the colorization value for a row. A group takes its children's shared value when they
	/// all agree, then columnIndex moves to the next column.
	/// </summary>
	private int AddColorsCell(int rowNumber, Row row, ref int columnIndex, ITakeoff takeoff, string colorizationProperty)
	{
		var value = takeoff[colorizationProperty].Value;
		string text = "";
		if (takeoff.Children != null)
		{
			// With an empty child list, FirstOrDefault yields null, so text becomes null instead
			// of staying "".
			text = takeoff.Children.FirstOrDefault()?[colorizationProperty].Value;
		}
		// For example, children holding "Red" and "Red" make the group cell "Red", while "Red" and
		// "Blue" leave the group's own value in place.
		if (takeoff.IsGroup && takeoff.Children.All((TakeoffBase t) => t[colorizationProperty].Value == text))
		{
			value = text;
		}
		row.AppendChild(CreateColorsCell(GetExcelColumnName(columnIndex), rowNumber, value));
		// columnIndex is passed by ref, so the caller's column position advances as well as the
		// returned value.
		columnIndex++;
		return columnIndex;
	}

	/// <summary>
	/// Matches GetStyleIndexForTakeoffQuantity except that non-group plain and instance cells map
	/// to the locked decimal and integer styles, not the unlocked ones.
	/// </summary>
	private int GetStyleIndexForTakeoffQuantityLocked(string unitAbbreviation, bool isGroup, bool isTypeProperty, bool isInstance)
	{
		// Only the exact string "EA" selects integer formats; null or any other unit gives a
		// decimal style.
		bool isEachUnit = unitAbbreviation == "EA";
		// Group rows ignore isInstance. They are grey-filled, and bold unless the column is a type
		// property.
		if (isGroup)
		{
			if (isTypeProperty)
			{
				if (!isEachUnit)
				{
					return _cellStyleIndex[CellStyle.DecimalGreyFill];
				}
				return _cellStyleIndex[CellStyle.IntegerGreyFill];
			}
			if (!isEachUnit)
			{
				return _cellStyleIndex[CellStyle.BoldDecimalGreyFill];
			}
			return _cellStyleIndex[CellStyle.BoldIntegerGreyFill];
		}
		// Non-instance, non-group rows show type properties in the plain locked format and other
		// quantities in bold.
		if (!isInstance)
		{
			if (isTypeProperty)
			{
				if (!isEachUnit)
				{
					return _cellStyleIndex[CellStyle.DecimalLocked];
				}
				return _cellStyleIndex[CellStyle.IntegerLocked];
			}
			if (!isEachUnit)
			{
				return _cellStyleIndex[CellStyle.BoldDecimal];
			}
			return _cellStyleIndex[CellStyle.BoldInteger];
		}
		// Instance rows show type properties in grey foreground, so they read differently from the
		// row's own editable quantities.
		if (isTypeProperty)
		{
			if (!isEachUnit)
			{
				return _cellStyleIndex[CellStyle.GreyForegroundDecimal];
			}
			return _cellStyleIndex[CellStyle.GreyForegroundInteger];
		}
		if (!isEachUnit)
		{
			return _cellStyleIndex[CellStyle.DecimalLocked];
		}
		return _cellStyleIndex[CellStyle.IntegerLocked];
	}

	/// <summary>
	/// Used for quantity cells that stay editable, so its non-group styles are the unlocked
	/// variants. For example, an instance row with unit "m" and no type property resolves to
	/// DecimalUnlocked.
	/// </summary>
	private int GetStyleIndexForTakeoffQuantity(string unitAbbreviation, bool isGroup, bool isTypeProperty, bool isInstance)
	{
		bool isEachUnit = unitAbbreviation == "EA";
		if (isGroup)
		{
			if (isTypeProperty)
			{
				if (!isEachUnit)
				{
					return _cellStyleIndex[CellStyle.DecimalGreyFill];
				}
				return _cellStyleIndex[CellStyle.IntegerGreyFill];
			}
			if (!isEachUnit)
			{
				return _cellStyleIndex[CellStyle.BoldDecimalGreyFill];
			}
			return _cellStyleIndex[CellStyle.BoldIntegerGreyFill];
		}
		if (!isInstance)
		{
			if (isTypeProperty)
			{
				if (!isEachUnit)
				{
					return _cellStyleIndex[CellStyle.DecimalUnlocked];
				}
				return _cellStyleIndex[CellStyle.IntegerUnlocked];
			}
			if (!isEachUnit)
			{
				return _cellStyleIndex[CellStyle.BoldDecimal];
			}
			return _cellStyleIndex[CellStyle.BoldInteger];
		}
		if (isTypeProperty)
		{
			if (!isEachUnit)
			{
				return _cellStyleIndex[CellStyle.GreyForegroundDecimal];
			}
			return _cellStyleIndex[CellStyle.GreyForegroundInteger];
		}
		if (!isEachUnit)
		{
			return _cellStyleIndex[CellStyle.DecimalUnlocked];
		}
		return _cellStyleIndex[CellStyle.IntegerUnlocked];
	}

	/// <summary>
	/// Picks the style for text cells. Only non-instance, non-group, non-type-property cells honour
	/// islocked, by choosing IntegerLocked or IntegerUnlocked.
	/// </summary>
	private int GetStyleIndexForText(bool isGroup, bool isTypeProperty, bool isInstance, bool islocked)
	{
		if (isGroup)
		{
			if (!isTypeProperty)
			{
				return _cellStyleIndex[CellStyle.BoldGreyFill];
			}
			return _cellStyleIndex[CellStyle.GreyFill];
		}
		if (!isInstance)
		{
			if (!isTypeProperty)
			{
				return _cellStyleIndex[islocked ? CellStyle.IntegerLocked : CellStyle.IntegerUnlocked];
			}
			return _cellStyleIndex[islocked ? CellStyle.GreyForeground : CellStyle.GreyForeground];
		}
		// Every instance text cell and every type-property text cell outside groups resolves to
		// GreyForeground.
		if (!isTypeProperty)
		{
			return _cellStyleIndex[islocked ? CellStyle.GreyForeground : CellStyle.GreyForeground];
		}
		return _cellStyleIndex[CellStyle.GreyForeground];
	}

	/// <summary>
	/// Date counterpart of the text styles. Groups get grey-fill date formats, and instance rows
	/// always get DateUnlocked whatever the lock flag.
	/// </summary>
	private int GetStyleIndexForDate(bool isGroup, bool isTypeProperty, bool isInstance, bool islocked)
	{
		if (isGroup)
		{
			if (!isTypeProperty)
			{
				return _cellStyleIndex[CellStyle.BoldGreyFillDate];
			}
			return _cellStyleIndex[CellStyle.GreyFillDate];
		}
		if (!isInstance)
		{
			if (!isTypeProperty)
			{
				// A locked non-type-property date uses the grey foreground date style, while a
				// locked type property uses the border-only locked date style.
				return _cellStyleIndex[islocked ? CellStyle.GreyForegroundDate : CellStyle.DateUnlocked];
			}
			return _cellStyleIndex[islocked ? CellStyle.BorderOnlyLockedDate : CellStyle.DateUnlocked];
		}
		return _cellStyleIndex[CellStyle.DateUnlocked];
	}

	/// <summary>
	/// Variance cells are always bold with the negative number style; only group rows add the grey
	/// fill.
	/// </summary>
	private int GetStyleIndexForTakeoffVariance(bool IsGroup)
	{
		if (!IsGroup)
		{
			return _cellStyleIndex[CellStyle.BoldNegative];
		}
		return _cellStyleIndex[CellStyle.BoldNegativeGreyFill];
	}

	private static Stylesheet GetExcelRequiredStylesheet()
	{
		return ExcelParser.GetExcelRequiredStylesheet();
	}

	/// <summary>
	/// A null colorOverrides list is passed straight on to ExcelParser.GetStylesheet.
	/// </summary>
	private Stylesheet GetStylesheet(List<TreeAwareColorOverride> colorOverrides = null)
	{
		return ExcelParser.GetStylesheet(colorOverrides);
	}
}
