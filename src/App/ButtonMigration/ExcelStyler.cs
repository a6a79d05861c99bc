/*
 * Styles the regions of a table worksheet from themes fetched over HTTP or from custom cell-format
 * objects, and autofits the table's columns. LoadPairsAsync and LoadStyleMapAsync fetch JSON
 * through GetTokenAsync. ParseStyle and ParseCellStyle turn entries into CellStyle values, with
 * ParseColor, ParseFont and ParseBorders doing the text parsing. ApplyStyles or ApplyDefaultStyles
 * then maps each CellRegion to a style, and ApplyStyle writes it onto every range that GetRegions
 * finds. The CellStyle member FontSize carries the interior fill and FontWeight carries the font
 * colour; LineSpacing is written to the font size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Addin;
using Messages = Localization.Messages;

namespace App.ButtonMigration
{
	internal static class ExcelStyler
	{
		/// <summary>
		/// Request timeout passed to the RestSharp client; 10,000 ms is ten seconds.
		/// </summary>
		const int RequestTimeoutMs = 10_000;
		/// <summary>
		/// Fill value meaning "clear the interior"; Rgb only returns 0 to 16,777,215 for valid
		/// components, so -1 cannot collide with a real colour.
		/// </summary>
		const int NoFill = -1;

		/// <summary>
		/// Built-in header look: FontSize is the fill and FontWeight is the font colour, both
		/// packed by Rgb.
		/// </summary>
		static readonly CellStyle HeaderDefaults = new CellStyle
		{
			FontSize = Rgb(189, 214, 231),
			FontWeight = Rgb(59, 62, 65),
		};
		/// <summary>
		/// Item defaults: Rgb(255, 255, 204) packs to 255 + 65,280 + 13,369,344 = 13,434,879.
		/// </summary>
		static readonly CellStyle ItemDefaults = new CellStyle { FontSize = Rgb(255, 255, 204), FontWeight = Rgb(0, 0, 0) };
		static readonly CellStyle CalculatedDefaults = new CellStyle { FontSize = Rgb(0, 0, 128), FontWeight = Rgb(255, 255, 255), Bold = true };
		/// <summary>
		/// Totals clear any fill instead of setting one and keep a black font.
		/// </summary>
		static readonly CellStyle TotalDefaults = new CellStyle { FontSize = NoFill, FontWeight = Rgb(0, 0, 0) };

		/// <summary>
		/// The six theme keys that ApplyDefaultStyles combines into region styles.
		/// </summary>
		public static readonly string[] RegionKeys = { Messages.Uy(), Messages.Uj(), Messages.Uw(), Messages.UY(), Messages.UX(), Messages.Ux() };

		public static async System.Threading.Tasks.Task<List<KeyValuePair<string, string>>> LoadPairsAsync(string baseUrl)
		{
			// A failed request or non-array JSON comes back as null here, so callers cannot tell
			// "no server" from "bad response".
			var token = await GetTokenAsync(baseUrl, Messages.aOH());
			var array = token as Newtonsoft.Json.Linq.JArray;
			if (array == null) return null;
			// Non-object elements are skipped, missing fields fall back to Messages.Z(), and
			// entries whose value equals Messages.Z() are dropped.
			return array
				.OfType<Newtonsoft.Json.Linq.JObject>()
				.Select(item => new KeyValuePair<string, string>((string)item[Messages.Bl()] ?? Messages.Z(), (string)item[Messages.aOg()] ?? Messages.Z()))
				.Where(pair => pair.Value != Messages.Z())
				.ToList();
		}

		public static async System.Threading.Tasks.Task<Dictionary<string, CellStyle>> LoadStyleMapAsync(string baseUrl, string name)
		{
			// The name is URI-escaped before being appended to the resource path.
			var token = await GetTokenAsync(baseUrl, Messages.aOh() + Uri.EscapeDataString(name));
			// The server may answer with a single object or an array; only the first object of an
			// array is used.
			var entry = token is Newtonsoft.Json.Linq.JArray
				? ((Newtonsoft.Json.Linq.JArray)token).OfType<Newtonsoft.Json.Linq.JObject>().FirstOrDefault()
				: token as Newtonsoft.Json.Linq.JObject;
			if (entry == null) return null;
			// Style keys are matched case-insensitively; a repeated key overwrites the earlier
			// entry.
			var styles = new Dictionary<string, CellStyle>(StringComparer.OrdinalIgnoreCase);
			foreach (var field in (entry[Messages.aOI()] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>())
			{
				// Entries with a missing or empty key are ignored; each value array is parsed by
				// ParseStyle.
				var key = (string)field[Messages.aOg()];
				if (!string.IsNullOrEmpty(key)) styles[key] = ParseStyle(field[Messages.aOi()] as Newtonsoft.Json.Linq.JArray);
			}
			return styles;
		}

		/// <summary>
		/// Match a stored key to a row of the pair list, comparing on a normalized form
		/// (lowercased, letters and digits only) against both the key and the value.
		/// </summary>
		public static KeyValuePair<string, string>? FindPair(List<KeyValuePair<string, string>> pairs, string wanted)
		{
			// Normalizing both sides makes "Sub-Total" and "subtotal" match; the first pair whose
			// key or value matches wins.
			var normalized = Normalize(wanted);
			foreach (var pair in pairs)
			{
				if (Normalize(pair.Key) == normalized || Normalize(pair.Value) == normalized) return pair;
			}
			return null;
		}

		static string Normalize(string text)
		{
			// A null input is treated as Messages.Z() before filtering.
			return new string((text ?? Messages.Z()).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
		}

		/// <summary>
		/// GET helper shared by the two loaders above. An empty base URL returns null without a request; any failure
		/// (unsuccessful response, empty body, exception) also collapses to null.
		/// </summary>
		static async System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JToken> GetTokenAsync(string baseUrl, string resource)
		{
			// A blank base URL also returns null, without sending anything.
			if (string.IsNullOrWhiteSpace(baseUrl)) return null;
			try
			{
				var client = new RestSharp.RestClient(baseUrl) { Timeout = RequestTimeoutMs };
				var response = await client.ExecuteAsync(new RestSharp.RestRequest(resource, RestSharp.Method.GET));
				// JSON parse errors are caught below, so malformed content also yields null.
				return response.IsSuccessful && !string.IsNullOrWhiteSpace(response.Content) ? Newtonsoft.Json.Linq.JToken.Parse(response.Content) : null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>Build a style from a Fields array of key/value entries.</summary>
		public static CellStyle ParseStyle(Newtonsoft.Json.Linq.JArray values)
		{
			var style = new CellStyle();
			// Entries are processed in order, so a later entry for the same property replaces an
			// earlier one; unknown keys are ignored.
			foreach (var item in (values ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>())
			{
				// Keys are trimmed and lowercased before comparison; values are only trimmed.
				var key = ((string)item[Messages.Bl()] ?? Messages.Z()).Trim().ToLowerInvariant();
				var value = ((string)item[Messages.mK()] ?? Messages.Z()).Trim();
				// Empty values are skipped, so they cannot clear a property.
				if (value == Messages.Z()) continue;
				if (key == Messages.Uk()) style.FontSize = ParseColor(value);
				else if (key == Messages.UL()) style.FontWeight = ParseColor(value);
				else if (key == Messages.Ul()) ParseFont(value, style);
				else if (key == Messages.UM()) ParseBorders(value, style);
			}
			return style;
		}

		static void ParseFont(string text, CellStyle style)
		{
			// The split is capped at five parts so a font family containing spaces stays whole in
			// parts[3].
			var parts = text.Split(new[] { ' ' }, 5, StringSplitOptions.RemoveEmptyEntries);
			// Fewer than five tokens leaves the style untouched; parts[1] is never read.
			if (parts.Length < 5) return;
			style.Italic = parts[0] == Messages.sc();
			style.Bold = parts[2] == Messages.sC();
			// Only the part before '/' is the size; the suffix check assumes a two-character unit.
			var size = parts[3].Split('/')[0];
			double points;
			if (size.EndsWith(Messages.Um()) && double.TryParse(size.Substring(0, size.Length - 2), NumberStyles.Float, CultureInfo.InvariantCulture, out points))
			{
				// The size is scaled by 0.75 and rounded to the nearest half: 16 gives 12, and 15
				// gives 11.25, whose doubled value 22.5 rounds to even (22), so the result is 11.
				style.LineSpacing = Math.Round(points * 0.75 * 2) / 2;
			}
			// Surrounding quotes are removed from the family; an empty result keeps the existing
			// font name.
			var family = parts[4].Trim().Trim('"', '\'');
			if (family != Messages.Z()) style.FontName = family;
		}

		static void ParseBorders(string text, CellStyle style)
		{
			// Each ';'-separated entry has the form "side: weight style [colour]"; entries without
			// a colon are skipped.
			foreach (var entry in text.Split(';'))
			{
				var colon = entry.IndexOf(':');
				if (colon < 0) continue;
				var side = entry.Substring(0, colon).Trim().ToLowerInvariant();
				var parts = entry.Substring(colon + 1).Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
				// An empty side, fewer than two tokens, or a style equal to Messages.UN() skips
				// the entry and leaves any earlier border for that side in place.
				if (side == Messages.Z() || parts.Length < 2 || parts[1] == Messages.UN()) continue;
				// Sides are stored lowercased; ApplyStyle ignores any side it does not recognize.
				// A missing colour token leaves ColorIndex null.
				style.Borders[side] = new BorderStyle { Weight = ParseBorderWeight(parts[0]), LineStyle = ParseLineStyle(parts[1]), ColorIndex = parts.Length > 2 ? ParseColor(parts[2]) : null };
			}
		}

		/// <summary>Excel border weight; unknown values stay thin.</summary>
		static Microsoft.Office.Interop.Excel.XlBorderWeight ParseBorderWeight(string value)
		{
			if (value == Messages.Un()) return Microsoft.Office.Interop.Excel.XlBorderWeight.xlMedium;
			if (value == Messages.UO()) return Microsoft.Office.Interop.Excel.XlBorderWeight.xlThick;
			if (value == Messages.Uo()) return Microsoft.Office.Interop.Excel.XlBorderWeight.xlHairline;
			return Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
		}

		/// <summary>Excel line style; unknown values stay continuous.</summary>
		static Microsoft.Office.Interop.Excel.XlLineStyle ParseLineStyle(string value)
		{
			if (value == Messages.ni() || value == Messages.UP()) return Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone;
			if (value == Messages.Up()) return Microsoft.Office.Interop.Excel.XlLineStyle.xlDot;
			if (value == Messages.UQ()) return Microsoft.Office.Interop.Excel.XlLineStyle.xlDash;
			if (value == Messages.Uq()) return Microsoft.Office.Interop.Excel.XlLineStyle.xlDouble;
			return Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
		}

		static int? ParseColor(string text)
		{
			var value = text.Trim();
			// Empty text or either "no colour" marker yields null, the same result as an
			// unparseable colour.
			if (value == Messages.Z() || value == Messages.UN() || value == Messages.UR()) return null;
			// Functional form: the first three comma-separated integers inside the parentheses are
			// read; any value outside 0..255 rejects the whole colour.
			if (value.StartsWith(Messages.Ur(), StringComparison.OrdinalIgnoreCase))
			{
				int open = value.IndexOf('('), close = value.IndexOf(')');
				if (open < 0 || close < open) return null;
				var parts = value.Substring(open + 1, close - open - 1).Split(',');
				if (parts.Length < 3 || !int.TryParse(parts[0].Trim(), out int red) || !int.TryParse(parts[1].Trim(), out int green) || !int.TryParse(parts[2].Trim(), out int blue)) return null;
				if (red < 0 || red > 255 || green < 0 || green > 255 || blue < 0 || blue > 255) return null;
				return Rgb(red, green, blue);
			}
			// A bare six-character hex string gets the Messages.bM() prefix only if it contains a
			// digit, so an all-letter six-character word is still treated as a name.
			if (!value.StartsWith(Messages.bM()) && value.Length == 6 && value.All(Uri.IsHexDigit) && value.Any(char.IsDigit))
			{
				value = Messages.bM() + value;
			}
			// Unprefixed text keeps only its letters, so a name with spaces or hyphens still
			// reaches Color.FromName.
			if (!value.StartsWith(Messages.bM())) value = new string(value.Where(char.IsLetter).ToArray());
			if (value.StartsWith(Messages.bM()))
			{
				// After the one-character prefix is dropped: eight digits lose their last two, and
				// three digits are doubled, so "abc" becomes "aabbcc".
				var hex = value.Substring(1);
				if (hex.Length == 8) hex = hex.Substring(0, 6);
				if (hex.Length == 3) hex = new string(hex.SelectMany(digit => new[] { digit, digit }).ToArray());
				if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var number)) return null;
				// 0x1A2B3C splits into red 26, green 43 and blue 60; the shifts bind tighter than
				// &.
				return Rgb(number >> 16 & 0xFF, number >> 8 & 0xFF, number & 0xFF);
			}
			try
			{
				var color = Color.FromName(value);
				// Only known, non-system colour names are accepted; anything else is null.
				return color.IsKnownColor && !color.IsSystemColor ? (int?)Rgb(color.R, color.G, color.B) : null;
			}
			catch
			{
				return null;
			}
		}

		static int Rgb(int red, int green, int blue)
		{
			// Red goes in the low byte and blue in the high byte: Rgb(0, 0, 128) = 128 << 16 =
			// 8,388,608.
			return red | green << 8 | blue << 16;
		}

		static CellStyle Lookup(Dictionary<string, CellStyle> styles, string key)
		{
			// A missing key yields null rather than throwing.
			return styles.TryGetValue(key, out var style) ? style : null;
		}

		/// <summary>Apply theme styles on top of the built-in defaults to every region of a table sheet.</summary>
		public static void ApplyStyles(Microsoft.Office.Interop.Excel.Worksheet sheet, GridMetrics grid, Dictionary<string, CellStyle> styles)
		{
			// Base layer: bold and italic off, plus an all-edges border with no line, which
			// ApplyStyle uses to clear every edge and inside line.
			var baseStyle = new CellStyle { Bold = false, Italic = false };
			baseStyle.Borders[Messages.US()] = new BorderStyle { LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone };
			try
			{
				// Font name and size come from the workbook's Messages.Us() style; any COM or
				// conversion failure leaves them unset.
				Microsoft.Office.Interop.Excel.Style normal = ((Microsoft.Office.Interop.Excel.Workbook)sheet.Parent).Styles[Messages.Us()];
				baseStyle.FontName = Convert.ToString(normal.Font.Name);
				baseStyle.LineSpacing = Convert.ToDouble(normal.Font.Size, CultureInfo.InvariantCulture);
			}
			catch
			{
			}
			// Each region chains base, built-in defaults, then the theme entry; Subtitle builds on
			// the full header chain.
			var header = baseStyle.MergeWith(HeaderDefaults)
				.MergeWith(Lookup(styles, Messages.UT()));
			var regionStyles = new Dictionary<CellRegion, CellStyle>
			{
				[CellRegion.Title] = header,
				[CellRegion.Subtitle] = header.MergeWith(Lookup(styles, Messages.Ut())),
				[CellRegion.Heading] = baseStyle.MergeWith(ItemDefaults).MergeWith(Lookup(styles, Messages.UU())),
				[CellRegion.HeadingFallback] = baseStyle.MergeWith(ItemDefaults).MergeWith(Lookup(styles, Messages.Uu()) ?? Lookup(styles, Messages.UU())),
				[CellRegion.Summary] = baseStyle.MergeWith(CalculatedDefaults).MergeWith(Lookup(styles, Messages.UV())),
				[CellRegion.Total] = baseStyle.MergeWith(TotalDefaults).MergeWith(Lookup(styles, Messages.Uv())),
				[CellRegion.Note] = baseStyle.MergeWith(TotalDefaults).MergeWith(Lookup(styles, Messages.UW())),
			};
			// All seven regions are in the map, so indexing cannot miss; regions are styled in
			// list order, so later ranges win where they overlap.
			foreach (var region in GetRegions(sheet, grid)) ApplyStyle(region.Value, regionStyles[region.Key]);
		}

		/// <summary>Apply only the configured styles, without built-in defaults; regions with no configured style are left alone.</summary>
		public static void ApplyDefaultStyles(Microsoft.Office.Interop.Excel.Worksheet sheet, GridMetrics grid, Dictionary<string, CellStyle> styles)
		{
			Func<string[], CellStyle> merge = keys =>
			{
				// The result stays null until a key is found, so a region with no configured entry
				// gets no style at all.
				CellStyle merged = null;
				foreach (var key in keys)
				{
					var style = Lookup(styles, key);
					if (style != null) merged = (merged ?? new CellStyle()).MergeWith(style);
				}
				return merged;
			};
			var regionStyles = new Dictionary<CellRegion, CellStyle>
			{
				[CellRegion.Title] = merge(new[] { Messages.Uw(), Messages.UX() }),
				[CellRegion.Subtitle] = merge(new[] { Messages.Uw(), Messages.Ux() }),
				[CellRegion.Heading] = merge(new[] { Messages.UY(), Messages.UX() }),
				[CellRegion.HeadingFallback] = merge(new[] { Messages.UY(), Messages.Ux() }),
				[CellRegion.Summary] = merge(new[] { Messages.Uy() }),
				[CellRegion.Total] = merge(new[] { Messages.Uj() }),
				[CellRegion.Note] = merge(new[] { Messages.Uj() }),
			};
			foreach (var region in GetRegions(sheet, grid)) if (regionStyles[region.Key] != null) ApplyStyle(region.Value, regionStyles[region.Key]);
		}

		/// <summary>Build a style from one custom cell-format object; null when it is invalid or carries no properties (with the error set).</summary>
		public static CellStyle ParseCellStyle(Newtonsoft.Json.Linq.JObject item, out string error)
		{
			error = null;
			var style = new CellStyle();
			// Background: a "none" word clears the fill, a colour sets it, and an unparseable
			// colour rejects the whole object.
			var background = ((string)item[Messages.SZ()] ?? Messages.Z()).Trim();
			if (background != Messages.Z())
			{
				if (IsNoneValue(background))
				{
					style.FontSize = NoFill;
				}
				else
				{
					style.FontSize = ParseColor(background);
					if (style.FontSize == null)
					{
						error = InvalidColorMessage(background);
						return null;
					}
				}
			}
			var color = ((string)item[Messages.sB()] ?? Messages.Z()).Trim();
			if (color != Messages.Z())
			{
				style.FontWeight = ParseColor(color);
				if (style.FontWeight == null)
				{
					error = InvalidColorMessage(color);
					return null;
				}
			}
			// Bold and italic are taken only from JSON booleans; strings such as "true" are
			// ignored.
			if (item[Messages.sC()] != null && item[Messages.sC()].Type == Newtonsoft.Json.Linq.JTokenType.Boolean) style.Bold = (bool)item[Messages.sC()];
			if (item[Messages.sc()] != null && item[Messages.sc()].Type == Newtonsoft.Json.Linq.JTokenType.Boolean) style.Italic = (bool)item[Messages.sc()];
			var fontName = ((string)item[Messages.Ul()] ?? Messages.Z()).Trim();
			if (fontName != Messages.Z()) style.FontName = fontName;
			if (item[Messages.UZ()] != null && item[Messages.UZ()].Type != Newtonsoft.Json.Linq.JTokenType.Null)
			{
				// The size may be a JSON number or a numeric string, read with the invariant
				// culture; it must fall between 1 and 409 inclusive.
				if (!double.TryParse(Convert.ToString(((Newtonsoft.Json.Linq.JValue)item[Messages.UZ()]).Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var size)
					|| size < 1 || size > 409)
				{
					error = Messages.Uz();
					return null;
				}
				style.LineSpacing = size;
			}
			var border = ((string)item[Messages.UM()] ?? Messages.Z()).Trim();
			if (border != Messages.Z())
			{
				if (IsNoneValue(border))
				{
					style.Borders[Messages.US()] = new BorderStyle { LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone };
				}
				else
				{
					// If the first token is one of four weight words, the rest of the text is the
					// colour; otherwise the whole text is the colour. A weight with no colour
					// defaults to black.
					var parts = border.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
					var weight = parts[0].ToLowerInvariant();
					var hasWeight = weight == Messages.uA() || weight == Messages.Un() || weight == Messages.UO() || weight == Messages.Uo();
					var colorText = hasWeight ? (parts.Length > 1 ? parts[1] : Messages.Z()) : border;
					var borderColor = colorText == Messages.Z() ? Rgb(0, 0, 0) : ParseColor(colorText);
					if (borderColor == null)
					{
						error = InvalidColorMessage(colorText);
						return null;
					}
					// The border always covers all edges with a continuous line; Messages.uA() is
					// not one of the values ParseBorderWeight maps, so the default weight is thin.
					style.Borders[Messages.US()] = new BorderStyle { LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous, Weight = ParseBorderWeight(hasWeight ? weight : Messages.uA()), ColorIndex = borderColor };
				}
			}
			// An object that sets nothing is reported as an error, not returned as an empty style.
			if (style.FontSize == null && style.FontWeight == null && style.Bold == null && style.Italic == null && style.FontName == null && style.LineSpacing == null && style.Borders.Count == 0)
			{
				error = Messages.ua();
				return null;
			}
			return style;
		}

		static bool IsNoneValue(string text)
		{
			// Comparison is on the normalized form, so case, spaces and punctuation are ignored.
			var normalized = Normalize(text);
			return normalized == Messages.ni() || normalized == Messages.uB() || normalized == Messages.ub() || normalized == Messages.UR() || normalized == Messages.uC();
		}

		static string InvalidColorMessage(string value)
		{
			return Messages.gC() + value + Messages.uc();
		}

		/// <summary>Table-sheet regions as (kind, range) pairs; rows of the label block are included only when marked as items, calculations or totals.</summary>
		static List<KeyValuePair<CellRegion, Microsoft.Office.Interop.Excel.Range>> GetRegions(Microsoft.Office.Interop.Excel.Worksheet sheet, GridMetrics grid)
		{
			var regions = new List<KeyValuePair<CellRegion, Microsoft.Office.Interop.Excel.Range>>();
			// Label rows are styled only when both named ranges exist on the sheet.
			var names = WorksheetHelper.GetNamedRangeMap(sheet);
			if (names.TryGetValue(Messages.cq(), out var labels) && names.TryGetValue(Messages.cQ(), out var markers))
			{
				// first and last are the label block's column bounds; marker text is read from the
				// markers range's column on the same row.
				int first = labels.Column, last = labels.Column + labels.Columns.Count - 1;
				for (int row = labels.Row; row < labels.Row + labels.Rows.Count; row++)
				{
					var marker = (Microsoft.Office.Interop.Excel.Range)sheet.Cells[row, markers.Column];
					string kind = (Convert.ToString(marker.Text) ?? Messages.Z()).Trim().ToUpperInvariant();
					bool isTotal = kind == Messages.co();
					// Rows whose marker is not one of the six accepted kinds are skipped; the
					// Messages.co() kind selects Subtitle and HeadingFallback.
					if (kind != Messages.cM() && kind != Messages.cm() && kind != Messages.cN() && kind != Messages.cn() && kind != Messages.cO() && !isTotal) continue;
					// The row is split at column grid.TotalRows(): with labels in columns 2..8 and
					// TotalRows() = 5, the left part is 2..4 and the right part is 5..8; labels in
					// 2..3 give only a left part.
					int labelEnd = Math.Min(grid.TotalRows() - 1, last);
					if (labelEnd >= first)
						regions.Add(new KeyValuePair<CellRegion, Microsoft.Office.Interop.Excel.Range>(isTotal ? CellRegion.Subtitle : CellRegion.Title,
							(Microsoft.Office.Interop.Excel.Range)sheet.Range[sheet.Cells[row, first], sheet.Cells[row, labelEnd]]));
					if (last >= grid.TotalRows())
						regions.Add(new KeyValuePair<CellRegion, Microsoft.Office.Interop.Excel.Range>(isTotal ? CellRegion.HeadingFallback : CellRegion.Heading, (Microsoft.Office.Interop.Excel.Range)sheet.Range[sheet.Cells[row, Math.Max(first, grid.TotalRows())], sheet.Cells[row, last]]));
				}
			}
			// Summary covers rows HeaderEnd() through HeaderEnd() + ColumnCount - 1, and columns
			// TotalRows() through MinRowSpan().
			if (grid.ColumnCount > 0) regions.Add(new KeyValuePair<CellRegion, Microsoft.Office.Interop.Excel.Range>(CellRegion.Summary, (Microsoft.Office.Interop.Excel.Range)sheet.Range[sheet.Cells[grid.HeaderEnd(), grid.TotalRows()], sheet.Cells[grid.HeaderEnd() + grid.ColumnCount - 1, grid.MinRowSpan()]]));
			if (grid.HeaderCount > 0)
			{
				// Total and Note cover HeaderCount rows starting at Offset + 2, in columns Indent
				// and Indent + 1; for example, Offset 3 and HeaderCount 4 give rows 5..8.
				regions.Add(new KeyValuePair<CellRegion, Microsoft.Office.Interop.Excel.Range>(CellRegion.Total, (Microsoft.Office.Interop.Excel.Range)sheet.Range[sheet.Cells[grid.Offset + 2, grid.Indent], sheet.Cells[grid.Offset + 1 + grid.HeaderCount, grid.Indent]]));
				regions.Add(new KeyValuePair<CellRegion, Microsoft.Office.Interop.Excel.Range>(CellRegion.Note, (Microsoft.Office.Interop.Excel.Range)sheet.Range[sheet.Cells[grid.Offset + 2, grid.Indent + 1], sheet.Cells[grid.Offset + 1 + grid.HeaderCount, grid.Indent + 1]]));
			}
			return regions;
		}

		/// <summary>AutoFit the columns from the first column to the end of the table.</summary>
		public static void AutoFitColumns(Microsoft.Office.Interop.Excel.Worksheet sheet, GridMetrics grid)
		{
			// At least the Indent column is fitted: with Indent 2 and TotalRows() = 1, only column
			// 2 is fitted.
			int lastColumn = Math.Max(grid.Indent, grid.TotalRows() - 1);
			((Microsoft.Office.Interop.Excel.Range)sheet.Range[sheet.Columns[grid.Indent, Type.Missing], sheet.Columns[lastColumn, Type.Missing]]).EntireColumn.AutoFit();
		}

		static void ApplyStyle(Microsoft.Office.Interop.Excel.Range range, CellStyle style)
		{
			// The NoFill sentinel clears the interior; a null fill leaves it unchanged.
			if (style.FontSize == NoFill) range.Interior.ColorIndex = Microsoft.Office.Interop.Excel.Constants.xlNone;
			else if (style.FontSize != null) range.Interior.Color = style.FontSize.Value;
			// Null properties are skipped, so they keep whatever the range already has.
			if (style.FontWeight != null) range.Font.Color = style.FontWeight.Value;
			if (style.FontName != null) range.Font.Name = style.FontName;
			if (style.LineSpacing != null) range.Font.Size = style.LineSpacing.Value;
			if (style.Bold != null) range.Font.Bold = style.Bold.Value;
			if (style.Italic != null) range.Font.Italic = style.Italic.Value;
			foreach (var border in style.Borders)
			{
				Microsoft.Office.Interop.Excel.XlBordersIndex[] edges;
				// The Messages.US() key covers the four outer edges plus the inside lines; the
				// four single-side keys map to one edge each.
				if (border.Key == Messages.US())
					edges = new[] { Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft, Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight, Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop, Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom, Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical, Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal };
				else if (border.Key == Messages.uD()) edges = new[] { Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft };
				else if (border.Key == Messages.ud()) edges = new[] { Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight };
				else if (border.Key == Messages.uE()) edges = new[] { Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop };
				else if (border.Key == Messages.ue()) edges = new[] { Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom };
				else continue;
				foreach (var edge in edges)
				{
					// Inside lines are skipped for single-column or single-row ranges.
					if (edge == Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical && range.Columns.Count < 2) continue;
					if (edge == Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal && range.Rows.Count < 2) continue;
					var target = range.Borders[edge];
					target.LineStyle = border.Value.LineStyle;
					// Weight and colour are written only for visible lines; a missing colour keeps
					// the edge's current colour.
					if (border.Value.LineStyle != Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone)
					{
						target.Weight = border.Value.Weight;
						if (border.Value.ColorIndex != null) target.Color = border.Value.ColorIndex.Value;
					}
				}
			}
		}

		/// <summary>
		/// Region kinds produced by GetRegions; ApplyStyles and ApplyDefaultStyles each hold one
		/// style entry per kind.
		/// </summary>
		private enum CellRegion
		{
			Title = 0,
			Subtitle = 1,
			Heading = 2,
			HeadingFallback = 3,
			Summary = 4,
			Total = 5,
			Note = 6,
		}
	}
}
