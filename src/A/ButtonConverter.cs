/*
 * Turns OLE controls on worksheets, those whose progID equals abo.aic.QQ(), into textbox shapes
 * that run a generated macro, and stores each button's settings as a TM1Action inside a JSON sheet
 * custom property. FindWorkbooks lists the candidate files, and ConvertWorkbooks opens each one,
 * can save a backup copy, calls ConvertWorkbook and saves the result when anything was converted.
 * ConvertWorkbook lifts workbook and sheet protection around a per-sheet loop and passes each
 * matching control to ConvertButton. ConvertButton reads the control's properties by late binding
 * through GetMember and its typed wrappers. AddButton builds the same kind of shape from an
 * existing TM1Action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Pelbedex.TM1;
using Pelbedex.TM1.Button;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Vbe = Microsoft.Vbe.Interop;

namespace A
{
	internal class ButtonConverter
	{
		/// <summary>
		/// Holds HasActiveXButtons results, keyed by GetWorkbookKey and compared
		/// case-insensitively. An entry stays until ClearCache removes it, so the stored answer is
		/// returned even after the workbook's controls change.
		/// </summary>
		private static readonly Dictionary<string, bool> ButtonCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Keeps one late-binding call site per member name so the binder is built once per name.
		/// The same site serves any target object, whether a control, a font or a selection.
		/// </summary>
		private static readonly Dictionary<string, CallSite<Func<CallSite, object, object>>> MemberSites = new Dictionary<string, CallSite<Func<CallSite, object, object>>>();

		/// <summary>
		/// Created on the first AddTextbox call and reused afterwards.
		/// </summary>
		private static CallSite<Func<CallSite, Excel.Shapes, Office.MsoTextOrientation, object, object, object, object, object>> addTextboxSite;

		public static void ClearCache(string workbookKey)
		{
			// A null key is ignored, and removing a key that has no entry does nothing.
			if (workbookKey != null)
			{
				ButtonCache.Remove(workbookKey);
			}
		}

		/// <summary>
		/// Tries FullName first, then Name, and swallows any exception from each. Returns null when
		/// both throw, and callers then neither read nor write the cache.
		/// </summary>
		private static string GetWorkbookKey(Excel.Workbook workbook)
		{
			try
			{
				return workbook.FullName;
			}
			catch
			{
			}
			try
			{
				return workbook.Name;
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Uses the search pattern from abo.aic.JR() and searches subfolders only when recursive is
		/// set. Any I/O error is logged and gives null rather than an exception, so callers must
		/// check for null; a folder with no matches gives an empty array.
		/// </summary>
		public static string[] FindWorkbooks(string folder, bool recursive)
		{
			string[] files;
			try
			{
				if (recursive)
				{
					files = Directory.GetFiles(folder, abo.aic.JR(), SearchOption.AllDirectories);
				}
				else
				{
					files = Directory.GetFiles(folder, abo.aic.JR(), SearchOption.TopDirectoryOnly);
				}
			}
			catch (Exception ex)
			{
				AddIn.Error(ex, abo.aic.Jr(), new object[] { folder });
				return null;
			}
			return files;
		}

		public static void ConvertWorkbooks(Excel.Application app, List<string> files, bool backup = false, string backupFolder = "")
		{
			// An empty list does nothing at all. A null files list would throw here.
			if (files.Count > 0)
			{
				// The separator is appended only when it is missing, so backup paths join
				// correctly.
				if (!backupFolder.EndsWith(abo.aic.Ih()))
				{
					backupFolder += abo.aic.Ih();
				}
				foreach (string file in files)
				{
					Excel.Workbook workbook;
					try
					{
						workbook = app.Workbooks.Open(file);
					}
					catch (Exception ex)
					{
						AddIn.Error(ex, abo.aic.Qn(), new object[] { file });
						continue;
					}
					// The backup is taken before conversion, so it holds the workbook in its
					// unconverted state.
					if (backup)
					{
						// The drive root is stripped and the rest of the path is rebuilt under the
						// backup folder. For example, "C:\Data\a.xls" has the root "C:\" of length
						// 3, leaving "Data\a.xls" to be appended to backupFolder.
						string relativePath = file.Substring(Path.GetPathRoot(file).Length);
						SaveBackup(workbook, backupFolder + relativePath);
					}
					// Stays 0 if ConvertWorkbook throws, so a failed workbook is closed without
					// being saved.
					int converted = 0;
					try
					{
						converted = ConvertWorkbook(app, workbook);
					}
					catch (Exception ex)
					{
						AddIn.Error(ex, abo.aic.QO(), new object[] { file });
					}
					if (converted > 0)
					{
						AddIn.Info(abo.aic.Qo(), new object[] { converted, file });
						try
						{
							// Saves to the original path with its extension replaced by
							// abo.aic.Fp(). The macro-enabled format keeps the VBA code that the
							// new shapes' OnAction settings point to.
							string target = Path.ChangeExtension(file, abo.aic.Fp());
							((Excel._Workbook)workbook).SaveAs(target, Excel.XlFileFormat.xlOpenXMLWorkbookMacroEnabled, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange, Excel.XlSaveConflictResolution.xlLocalSessionChanges, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
						}
						catch (Exception ex)
						{
							AddIn.Error(ex, abo.aic.QP(), new object[] { file });
						}
					}
					// Alerts are turned off so the close runs without a prompt, and their previous
					// setting is restored afterwards.
					bool displayAlerts = app.DisplayAlerts;
					app.DisplayAlerts = false;
					try
					{
						((Excel._Workbook)workbook).Close(false, Type.Missing, Type.Missing);
					}
					finally
					{
						app.DisplayAlerts = displayAlerts;
					}
				}
			}
		}

		public static bool HasActiveXButtons(Excel.Workbook workbook)
		{
			// A null workbook gives false, and nothing is cached for it.
			if (workbook == null)
			{
				return false;
			}
			string key = GetWorkbookKey(workbook);
			bool cached;
			if (key != null && ButtonCache.TryGetValue(key, out cached))
			{
				return cached;
			}
			// A sheet whose progID cannot be read is logged at debug level and skipped. The first
			// match ends the search.
			bool found = false;
			if (workbook.Worksheets != null)
			{
				foreach (Excel.Worksheet sheet in workbook.Worksheets)
				{
					Excel.OLEObjects oleObjects = ((Excel._Worksheet)sheet).OLEObjects(Type.Missing) as Excel.OLEObjects;
					if (oleObjects != null)
					{
						foreach (Excel.OLEObject oleObject in oleObjects)
						{
							string progId;
							try
							{
								progId = oleObject.progID;
							}
							catch (Exception ex)
							{
								AddIn.Debug(abo.aic.Qp(), new object[] { sheet.Name, ex.Message });
								continue;
							}
							if (progId == abo.aic.QQ())
							{
								found = true;
								break;
							}
						}
						// Carries the inner break out to the sheet loop, so no further sheets are
						// scanned.
						if (found)
						{
							break;
						}
					}
				}
			}
			// Both true and false results are stored, but only when a key could be found.
			if (key != null)
			{
				ButtonCache[key] = found;
			}
			return found;
		}

		public static int ConvertWorkbook(Excel.Application app, Excel.Workbook workbook)
		{
			// The protection state is read before unprotecting, so the same flag decides whether
			// Protect is called again at the end.
			bool workbookProtected = workbook.ProtectStructure;
			AddIn.Debug(abo.aic.Qq(), new object[] { workbook.Name, workbookProtected.ToString() });
			if (workbookProtected)
			{
				// A failed Unprotect is only logged, and conversion still goes ahead on the
				// workbook.
				try
				{
					((Excel._Workbook)workbook).Unprotect(Type.Missing);
				}
				catch (Exception ex)
				{
					AddIn.Error(ex, abo.aic.QR(), new object[] { workbook.Name });
				}
			}
			AddIn.Debug(abo.aic.Qr(), new object[] { workbook.Name });
			int converted = 0;
			foreach (Excel.Worksheet sheet in workbook.Worksheets)
			{
				// Each sheet is unprotected, converted and protected again before the next sheet
				// starts.
				bool sheetProtected = sheet.ProtectContents;
				AddIn.Debug(abo.aic.QS(), new object[] { workbook.Name, sheet.Name, sheetProtected.ToString() });
				if (sheetProtected)
				{
					try
					{
						((Excel._Worksheet)sheet).Unprotect(Type.Missing);
					}
					catch (Exception ex)
					{
						AddIn.Error(ex, abo.aic.Qs(), new object[] { workbook.Name, sheet.Name });
					}
				}
				AddIn.Debug(abo.aic.QT(), new object[] { sheet.Name });
				Excel.OLEObjects oleObjects = ((Excel._Worksheet)sheet).OLEObjects(Type.Missing) as Excel.OLEObjects;
				if (oleObjects != null)
				{
					// The collection is copied to a list first, because ConvertButton deletes each
					// converted object from the sheet's live collection while it is being walked.
					foreach (Excel.OLEObject oleObject in oleObjects.Cast<Excel.OLEObject>().ToList())
					{
						string progId;
						try
						{
							progId = oleObject.progID;
						}
						catch (Exception ex)
						{
							AddIn.Debug(abo.aic.Qt(), new object[] { sheet.Name, ex.Message });
							continue;
						}
						if (progId == abo.aic.QQ())
						{
							AddIn.Debug(abo.aic.QU(), new object[] { workbook.Name, sheet.Name, oleObject.Name });
							// Only controls whose conversion returns true are counted.
							// ConvertWorkbooks uses this count to decide whether to save.
							if (ConvertButton(app, sheet, oleObject))
							{
								converted++;
							}
						}
					}
				}
				// Protect is called again only for sheets that were protected on entry.
				if (sheetProtected)
				{
					try
					{
						AddIn.Debug(abo.aic.Qu(), new object[] { workbook.Name, sheet.Name });
						((Excel._Worksheet)sheet).Protect(Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
					}
					catch (Exception ex)
					{
						AddIn.Error(ex, abo.aic.QV(), new object[] { workbook.Name, sheet.Name });
					}
				}
			}
			// The workbook structure is protected again only if it was protected on entry.
			if (workbookProtected)
			{
				try
				{
					AddIn.Debug(abo.aic.Qv(), new object[] { workbook.Name });
					((Excel._Workbook)workbook).Protect(Type.Missing, Type.Missing, Type.Missing);
				}
				catch (Exception ex)
				{
					AddIn.Error(ex, abo.aic.QW(), new object[] { workbook.Name });
				}
			}
			return converted;
		}

		/// <summary>
		/// Works in two phases. The first reads every control property into a new TM1Action with a
		/// fresh ID; if any read fails, it returns false before the sheet is touched. The second
		/// adds the macro and shape, stores the JSON and deletes the original control last. A
		/// failure before that delete leaves the original control in place.
		/// </summary>
		public static bool ConvertButton(Excel.Application app, Excel.Worksheet sheet, Excel.OLEObject oleObject)
		{
			AddIn.Debug(abo.aic.Qw(), Array.Empty<object>());
			TM1Action action;
			object control;
			string buttonId;
			try
			{
				control = oleObject.Object;
				buttonId = Button.GenerateButtonID();
				action = new TM1Action(buttonId);
				action.Value.TiAction.ConfirmMessage = GetString(control, abo.aic.QX());
				action.Value.TiAction.FailureMessage = GetString(control, abo.aic.Qx());
				List<List<string>> parameters = new List<List<string>>();
				// Each list is split from a tab-separated string. For example, names "a\tb", types
				// "S\tN" and values "x\t1" give the rows [a, null, S, x, x] and [b, null, N, 1,
				// 1].
				List<string> parameterNames = GetTabList(control, abo.aic.QY());
				List<string> parameterTypes = GetTabList(control, abo.aic.Qy());
				List<string> parameterValues = GetTabList(control, abo.aic.QZ());
				// Rows are built only when all three lists have the same length; otherwise
				// ParameterLiterals is not set here. An empty string still splits into one empty
				// item, which gives one row of empty strings.
				if (parameterNames.Count == parameterTypes.Count && parameterNames.Count == parameterValues.Count)
				{
					for (int i = 0; i < parameterNames.Count; i++)
					{
						// The value is placed in both the fourth and the fifth slot of each row.
						List<string> parameter = new List<string> { parameterNames[i], null, parameterTypes[i], parameterValues[i], parameterValues[i] };
						parameters.Add(parameter);
					}
					action.Value.TiAction.ParameterLiterals = parameters;
				}
				action.Value.TiAction.ProcessName = GetString(control, abo.aic.Qz());
				action.Value.TiAction.ProcessNameFormula = GetString(control, abo.aic.qA());
				action.Value.TiAction.ProcessParamFormula = GetString(control, abo.aic.qa());
				action.Value.TiAction.ProcessRecalc = GetInt(control, abo.aic.qB());
				action.Value.TiAction.ServerName = GetString(control, abo.aic.qb());
				action.Value.TiAction.ShowConfirmMessage = GetBool(control, abo.aic.qC());
				action.Value.TiAction.ShowFailureMessage = GetBool(control, abo.aic.qc());
				action.Value.TiAction.ShowSuccessMessage = GetBool(control, abo.aic.qD());
				action.Value.TiAction.SuccessMessage = GetString(control, abo.aic.qd());
				action.Value.TiAction.UseFormula = GetBool(control, abo.aic.qE());
				action.Value.TiAction.UserReferenceForServerName = GetBool(control, abo.aic.qe());
				action.Value.Appearance.BackColor = GetLong(control, abo.aic.qF());
				action.Value.Appearance.Caption = GetString(control, abo.aic.pk());
				action.Value.Appearance.DisplayHyperlink = GetBool(control, abo.aic.qf());
				action.Value.Appearance.ForeColor = GetLong(control, abo.aic.qG());
				action.Value.Appearance.ImageName = GetString(control, abo.aic.qg());
				action.Value.Appearance.ResizeButtonToCaption = GetBool(control, abo.aic.qH());
				action.Value.Appearance.UseImage = GetBool(control, abo.aic.qh());
				action.Value.AutoRecalc = GetBool(control, abo.aic.qI());
				action.Value.DoNavigate = GetBool(control, abo.aic.qi());
				action.Value.DoReCalcOnly = GetBool(control, abo.aic.qJ());
				action.Value.DoRunTI = GetBool(control, abo.aic.qj());
				action.Value.ID = buttonId;
				action.Value.PreRecalc = GetInt(control, abo.aic.qK());
				action.Value.Version = GetString(control, abo.aic.qk());
				action.Value.NavigationAction.AutoTitles = GetBool(control, abo.aic.qL());
				action.Value.NavigationAction.IsMappingFormula = GetBool(control, abo.aic.ql());
				List<List<string>> mappings = new List<List<string>>();
				List<string> sourceKinds = GetTabList(control, abo.aic.qM());
				List<string> sourceValues = GetTabList(control, abo.aic.qm());
				List<string> targetKinds = GetTabList(control, abo.aic.qN());
				List<string> targetValues = GetTabList(control, abo.aic.qn());
				List<string> thirdColumn = GetTabList(control, abo.aic.qO());
				List<string> fourthColumn = GetTabList(control, abo.aic.qo());
				// The mapping rows are set only when all six lists have the same length.
				if (sourceKinds.Count == sourceValues.Count && sourceKinds.Count == targetKinds.Count && sourceKinds.Count == targetValues.Count && sourceKinds.Count == thirdColumn.Count && sourceKinds.Count == fourthColumn.Count)
				{
					for (int i = 0; i < sourceKinds.Count; i++)
					{
						// Any kind that matches none of the three tests below keeps the value of
						// abo.aic.y().
						string sourceKind = abo.aic.y();
						string targetKind = abo.aic.y();
						string kind = sourceKinds[i];
						if (kind == abo.aic.cj())
						{
							sourceKind = abo.aic.hP();
						}
						else if (kind == abo.aic.cK())
						{
							sourceKind = abo.aic.QK();
						}
						else if (kind == abo.aic.ck())
						{
							sourceKind = abo.aic.jn();
						}
						// The target side is tested against the same three values as the source,
						// but two of them map to different results (Qk instead of QK, and ci
						// instead of jn).
						kind = targetKinds[i];
						if (kind == abo.aic.cj())
						{
							targetKind = abo.aic.hP();
						}
						else if (kind == abo.aic.cK())
						{
							targetKind = abo.aic.Qk();
						}
						else if (kind == abo.aic.ck())
						{
							targetKind = abo.aic.ci();
						}
						// Each mapping row has seven slots, and the last one is always null.
						List<string> mapping = new List<string> { sourceKind, sourceValues[i], targetKind, targetValues[i], thirdColumn[i], fourthColumn[i], null };
						mappings.Add(mapping);
					}
					action.Value.NavigationAction.MappingLiterals = mappings;
				}
				action.Value.NavigationAction.ReplaceWindow = GetBool(control, abo.aic.qP());
				action.Value.NavigationAction.TargetWorkbookName = GetString(control, abo.aic.qp());
				action.Value.NavigationAction.TargetWorksheetName = GetString(control, abo.aic.qQ());
				action.Value.NavigationAction.UseApporg = GetBool(control, abo.aic.qq());
				action.Value.NavigationAction.WorksheetRecalc = GetInt(control, abo.aic.qR());
			}
			catch (Exception ex)
			{
				AddIn.Error(ex, abo.aic.qr(), new object[] { sheet.Name });
				return false;
			}
			try
			{
				// The macro is added first, because its module name is needed for the shape's
				// OnAction.
				string moduleName = AddButtonMacro(app, sheet, buttonId);
				Excel.CustomProperties properties = sheet.CustomProperties;
				// The sheet's existing actions are loaded so the new action can be appended rather
				// than replacing them.
				List<TM1Action> actions = Helper.GetTM1Actions(sheet);
				InvokeAddIn(abo.aic.bT(), abo.aic.qS(), GetMember(control, abo.aic.qs()), GetMember(control, abo.aic.qT()));
				object left = GetMember(control, abo.aic.qT());
				object top = GetMember(control, abo.aic.qs());
				object width = GetMember(control, abo.aic.qU());
				object height = GetMember(control, abo.aic.qu());
				// The textbox takes the control's own position and size values, passed through
				// without conversion.
				Excel.Shape shape = AddTextbox(sheet.Shapes, left, top, width, height);
				// The shape name and the OnAction macro name both end in buttonId, which links the
				// shape to its macro and to its stored action.
				shape.Name = abo.aic.eB() + buttonId;
				shape.OnAction = moduleName + abo.aic.qV() + buttonId;
				shape.TextFrame.Characters(Type.Missing, Type.Missing).Text = action.Value.Appearance.Caption;
				shape.TextFrame2.TextRange.ParagraphFormat.Alignment = Office.MsoParagraphAlignment.msoAlignCenter;
				shape.TextFrame2.VerticalAnchor = Office.MsoVerticalAnchor.msoAnchorMiddle;
				// Styling failures are logged under the caption but do not stop the conversion.
				try
				{
					object font = GetMember(control, abo.aic.qv());
					bool bold = GetBool(font, abo.aic.qW());
					bool italic = GetBool(font, abo.aic.qw());
					if (bold)
					{
						shape.TextFrame2.TextRange.Font.Bold = Office.MsoTriState.msoTrue;
					}
					if (italic)
					{
						shape.TextFrame2.TextRange.Font.Italic = Office.MsoTriState.msoTrue;
					}
					shape.TextFrame2.TextRange.Font.Name = GetString(font, abo.aic.Bk());
					// The font size is read late-bound and converted to float at runtime.
					shape.TextFrame2.TextRange.Font.Size = (float)(dynamic)GetMember(font, abo.aic.qX());
					shape.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = GetInt(control, abo.aic.qG());
					shape.Line.Weight = oleObject.ShapeRange.Line.Weight;
					shape.Line.ForeColor.RGB = oleObject.ShapeRange.Line.ForeColor.RGB;
					shape.Line.BackColor.RGB = oleObject.ShapeRange.Line.BackColor.RGB;
					object backColor = GetMember(control, abo.aic.qF());
					shape.Fill.ForeColor.RGB = (int)(dynamic)backColor;
				}
				catch (Exception ex)
				{
					AddIn.Error(ex, abo.aic.qx(), new object[] { action.Value.Appearance.Caption });
				}
				// A picture handle of 0 means the control has no picture, and the fill is left as
				// set above.
				try
				{
					object picture = GetMember(control, abo.aic.qY());
					int handle = ((stdole.IPictureDisp)(dynamic)picture).Handle;
					if (handle != 0)
					{
						using (System.Drawing.Bitmap bitmap = System.Drawing.Image.FromHbitmap(new IntPtr(handle)))
						{
							// Every picture is written to the same fixed temp file name, which is
							// removed once the picture is loaded.
							string imagePath = Path.Combine(Path.GetTempPath(), abo.aic.qy());
							try
							{
								bitmap.Save(imagePath);
								shape.Fill.UserPicture(imagePath);
							}
							finally
							{
								File.Delete(imagePath);
							}
						}
					}
				}
				catch (Exception ex)
				{
					AddIn.Error(ex, abo.aic.qZ(), new object[] { action.Value.Appearance.Caption });
				}
				// The whole list, old actions plus the new one, is serialized again. An existing
				// property named abo.aic.FN() is overwritten, and if there is none it is added.
				actions.Add(action);
				AddIn.Debug(abo.aic.qz(), Array.Empty<object>());
				string json = JsonConvert.SerializeObject(actions);
				bool found = false;
				foreach (Excel.CustomProperty property in properties)
				{
					if (property.Name == abo.aic.FN())
					{
						property.Value = json;
						found = true;
						break;
					}
				}
				if (!found)
				{
					properties.Add(abo.aic.FN(), json);
				}
				AddIn.Debug(abo.aic.RA(), Array.Empty<object>());
				// Deleted only after everything above has succeeded.
				oleObject.Delete();
			}
			catch (Exception ex)
			{
				string message;
				// One specific HResult is reported with the message from abo.aic.Ra(); any other
				// error uses the exception's own message.
				if (ex.HResult == -2146827284)
				{
					message = abo.aic.Ra();
				}
				else
				{
					message = ex.Message;
				}
				AddIn.Error(ex, abo.aic.RB(), new object[] { sheet.Name, message });
				return false;
			}
			return true;
		}

		/// <summary>
		/// Places the button without the offset.
		/// </summary>
		public static void AddButton(Excel.Application app, Excel.Worksheet sheet, TM1Action action)
		{
			AddButton(app, sheet, action, false);
		}

		/// <summary>
		/// Positions the new shape from app.Selection. With offset set, the shape is moved 10
		/// points right and down, so for a selection at (100, 40) it lands at (110, 50). When the
		/// selection is null, a fixed box of 100 by 40 at (50, 50) is used. Errors are shown in a
		/// message box. Only errors other than the special HResult are also logged.
		/// </summary>
		public static void AddButton(Excel.Application app, Excel.Worksheet sheet, TM1Action action, bool offset)
		{
			try
			{
				string buttonId = action.Key;
				int shift = 10;
				string moduleName = AddButtonMacro(app, sheet, buttonId);
				Excel.CustomProperties properties = sheet.CustomProperties;
				List<TM1Action> actions = Helper.GetTM1Actions(sheet);
				object selection = app.Selection;
				Excel.Shape shape;
				if (selection != null)
				{
					if (offset)
					{
						// The dynamic addition works on whatever numeric type the selection
						// returns.
						object left = (dynamic)GetMember(selection, abo.aic.qT()) + shift;
						object top = (dynamic)GetMember(selection, abo.aic.qs()) + shift;
						object width = GetMember(selection, abo.aic.qU());
						object height = GetMember(selection, abo.aic.qu());
						shape = AddTextbox(sheet.Shapes, left, top, width, height);
					}
					else
					{
						object left = GetMember(selection, abo.aic.qT());
						object top = GetMember(selection, abo.aic.qs());
						object width = GetMember(selection, abo.aic.qU());
						object height = GetMember(selection, abo.aic.qu());
						shape = AddTextbox(sheet.Shapes, left, top, width, height);
					}
				}
				else
				{
					shape = sheet.Shapes.AddTextbox(Office.MsoTextOrientation.msoTextOrientationHorizontal, 50f, 50f, 100f, 40f);
				}
				shape.Name = abo.aic.eB() + buttonId;
				shape.OnAction = moduleName + abo.aic.qV() + buttonId;
				shape.TextFrame.Characters(Type.Missing, Type.Missing).Text = action.Value.Appearance.Caption;
				shape.TextFrame2.TextRange.ParagraphFormat.Alignment = Office.MsoParagraphAlignment.msoAlignCenter;
				shape.TextFrame2.VerticalAnchor = Office.MsoVerticalAnchor.msoAnchorMiddle;
				// The given action is stored as-is, and its Key serves as the shape and macro ID.
				actions.Add(action);
				string json = JsonConvert.SerializeObject(actions);
				bool found = false;
				foreach (Excel.CustomProperty property in properties)
				{
					if (property.Name == abo.aic.FN())
					{
						property.Value = json;
						found = true;
						break;
					}
				}
				if (!found)
				{
					properties.Add(abo.aic.FN(), json);
				}
			}
			catch (Exception ex)
			{
				string message;
				if (ex.HResult == -2146827284)
				{
					message = abo.aic.Rb();
				}
				else
				{
					message = ex.Message;
					AddIn.Error(ex, abo.aic.RC(), new object[] { sheet.Name });
				}
				System.Windows.MessageBox.Show(message, abo.aic.Gs(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
			}
		}

		private static string AddButtonMacro(Excel.Application app, Excel.Worksheet sheet, string buttonId)
		{
			AddIn.Debug(abo.aic.Rc(), new object[] { buttonId });
			// Takes the code module of the VBComponent at sheet.Index + 1 in the active workbook.
			// It builds the code from abo.aic.RD() and abo.aic.Rd(), each formatted with buttonId,
			// followed by abo.aic.RE().
			Vbe.CodeModule module = app.ActiveWorkbook.VBProject.VBComponents.Item(sheet.Index + 1).CodeModule;
			StringBuilder code = new StringBuilder();
			code.AppendFormat(abo.aic.RD(), buttonId);
			code.Append(Environment.NewLine);
			code.AppendFormat(abo.aic.Rd(), buttonId);
			code.Append(Environment.NewLine);
			code.Append(abo.aic.RE());
			module.AddFromString(code.ToString());
			// The module name is returned for the caller to combine with buttonId in OnAction.
			return module.Name;
		}

		public static void SaveBackup(Excel.Workbook workbook, string path)
		{
			try
			{
				// Creates any missing folders first. SaveCopyAs writes a copy without changing the
				// workbook's own path. Errors are logged and the caller carries on.
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				((Excel._Workbook)workbook).SaveCopyAs(path);
			}
			catch (Exception ex)
			{
				AddIn.Error(ex, abo.aic.Re(), new object[] { path });
			}
		}

		private static object GetMember(object target, string name)
		{
			CallSite<Func<CallSite, object, object>> site;
			// The first call for a name builds its binder; later calls reuse it. The lookup throws
			// at runtime if the target has no such member.
			if (!MemberSites.TryGetValue(name, out site))
			{
				site = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, name, typeof(ButtonConverter), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
				MemberSites[name] = site;
			}
			return site.Target(site, target);
		}

		private static string GetString(object target, string name)
		{
			// The late-bound cast throws if the member holds a non-string value.
			return (string)(dynamic)GetMember(target, name);
		}

		private static bool GetBool(object target, string name)
		{
			// The cast throws if the member is null or is not a bool. The int and long variants
			// behave the same way.
			return (bool)(dynamic)GetMember(target, name);
		}

		private static int GetInt(object target, string name)
		{
			return (int)(dynamic)GetMember(target, name);
		}

		private static long GetLong(object target, string name)
		{
			return (long)(dynamic)GetMember(target, name);
		}

		private static List<string> GetTabList(object target, string name)
		{
			// A non-string or null member makes the Split call throw. An empty string gives a
			// one-item list containing "".
			return (GetMember(target, name) as string).Split(new char[] { '\t' }).ToList();
		}

		/// <summary>
		/// Calls the static AddIn method named by methodName, late-bound, with the format and two
		/// arguments. A new call site is built on every call.
		/// </summary>
		private static void InvokeAddIn(string methodName, string format, object first, object second)
		{
			CallSite<Action<CallSite, Type, string, object, object>> site = CallSite<Action<CallSite, Type, string, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, methodName, null, typeof(ButtonConverter), new[]
			{
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
			}));
			site.Target(site, typeof(AddIn), format, first, second);
		}

		/// <summary>
		/// Calls the Shapes method named abo.aic.qt(), late-bound with horizontal orientation, so
		/// the untyped position values from the control or selection can be passed as they are.
		/// </summary>
		private static Excel.Shape AddTextbox(Excel.Shapes shapes, object left, object top, object width, object height)
		{
			if (addTextboxSite == null)
			{
				addTextboxSite = CallSite<Func<CallSite, Excel.Shapes, Office.MsoTextOrientation, object, object, object, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, abo.aic.qt(), null, typeof(ButtonConverter), new[]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				}));
			}
			object created = addTextboxSite.Target(addTextboxSite, shapes, Office.MsoTextOrientation.msoTextOrientationHorizontal, left, top, width, height);
			// The late-bound result is converted to Shape at runtime.
			Excel.Shape shape = (dynamic)created;
			return shape;
		}
	}
}
