/*
 * Reads and writes assembly code lists in a plain text format by delegating each line to
 * UniformatClassificationsParser. It also supplies the format's MIME type, extension, default file
 * name and the file names it accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Assemble.Common.Extensions;
using Assemble.Domain.Entities;
using FenleNo.Interfaces;
using FenleNo.Parsing;

namespace FenleNo.Core
{
	public class AssemblyCodeTextParserService : IAssemblyCodeTextParserService, IAssemblyCodeParser
	{
		private readonly ICategoryService _categoryService;
		private readonly UniformatClassificationsParser _parser;

		public AssemblyCodeTextParserService(ICategoryService categoryService)
		{
			_categoryService = categoryService;
			_parser = new UniformatClassificationsParser(categoryService);
		}

		public IEnumerable<AssemblyCode> ParseAssemblyCodes(Stream file)
		{
			return _parser.ParseAssemblyCodes(file);
		}

		public byte[] Generate(IEnumerable<AssemblyCode> codes, bool includeExtendedProperties = false)
		{
			StringBuilder sb = new StringBuilder();
			sb.EnsureCapacity(40000);
			// Each code becomes one line, with extended properties included only on request.
			var lines = codes.Select(code => _parser.ProduceAssemblyCodeLine(code, includeExtendedProperties)).ToList();
			foreach (var line in lines)
			{
				sb.Append(line + "\r\n");
			}
			// ASCII encoding replaces any character outside ASCII with '?'.
			return Encoding.ASCII.GetBytes(sb.ToString());
		}
		public string MimeType
		{
			get
			{
				return "text/plain";
			}
		}
		public string Extension
		{
			get
			{
				return "txt";
			}
		}
		public bool HitTest(string fileName)
		{
			// Path.GetExtension keeps the dot, and ToLower makes the check case-insensitive. A
			// name with no extension yields an empty string, which fails the check.
			return Path.GetExtension(fileName).ToLower().In(".txt", ".text", ".tsv");
		}
		public string DefaultFileName
		{
			get
			{
				return "UniformatClassifications.txt";
			}
		}
	}
}
