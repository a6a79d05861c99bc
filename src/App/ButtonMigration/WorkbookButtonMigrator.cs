/*
 * Replaces ActiveX action buttons on worksheets with textbox shapes that run a generated macro,
 * and carries each button's settings into a JSON list kept in a worksheet custom property.
 * ProcessWorkbookFiles opens each file, can save a backup copy first, calls ConvertWorkbookButtons
 * and saves the result in macro-enabled format; ProcessActiveWorkbook does the same for the open
 * workbook and turns the collected errors into a message. ConvertWorkbookButtons lifts workbook
 * and sheet protection, passes each matching OLE object to ConvertOleButton and restores
 * protection afterwards. ConvertOleButton reads the control's properties, adds a macro through
 * AddMacro, builds the shape and deletes the old control. WorkbookHasButtons gives a cheaper
 * yes/no answer and remembers it per workbook in a static cache that ForgetWorkbook clears.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Pelbedex.TM1;
using Pelbedex.TM1.Button;
using Localization;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json;
using stdole;
using AddIn = Pelbedex.TM1.AddIn;
using Application = Microsoft.Office.Interop.Excel.Application;
using Shape = Microsoft.Office.Interop.Excel.Shape;
using CustomProperties = Microsoft.Office.Interop.Excel.CustomProperties;
using CustomProperty = Microsoft.Office.Interop.Excel.CustomProperty;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace App.ButtonMigration
{
    internal class WorkbookButtonMigrator
    {
        /// <summary>
        /// Drops the cached WorkbookHasButtons answer for a key, so the next check scans the sheets
        /// again. Callers pass the same key GetWorkbookKey produced, which is the full path when it
        /// is readable.
        /// </summary>
        public static void ForgetWorkbook(string workbookKey)
        {
            // A null key is never stored in the cache, so there is nothing to remove, and
            // Dictionary.Remove would throw on a null key. A key that is not cached is simply
            // ignored.
            if (workbookKey != null)
            {
                WorkbookButtonMigrator.hasButtonsCache.Remove(workbookKey);
            }
        }

        /// <summary>
        /// Builds the cache key, preferring FullName and falling back to Name when reading FullName
        /// throws. It returns null only when both reads fail, and callers then skip the cache
        /// entirely.
        /// </summary>
        private static string GetWorkbookKey(Workbook workbook)
        {
            try { return workbook.FullName; } catch { }
            try { return workbook.Name; } catch { }
            return null;
        }

        /// <summary>
        /// Lists candidate workbook files in a folder using the search pattern from Messages.ML().
        /// With recursive set, subfolders are searched as well.
        /// </summary>
        public static string[] FindWorkbooks(string folder, bool recursive)
        {
            string[] files;
            try
            {
                if (recursive)
                {
                    files = Directory.GetFiles(folder, Messages.ML(), SearchOption.AllDirectories);
                }
                else
                {
                    files = Directory.GetFiles(folder, Messages.ML(), SearchOption.TopDirectoryOnly);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing folder or a denied directory, is logged and
                // turned into a null result rather than thrown, so callers must check for null
                // before using the array.
                AddIn.Error(ex, Messages.aCG(), new object[]
                {
                    folder
                });
                files = null;
            }
            return files;
        }
        
        /// <summary>
        /// Batch driver: for each path it opens the workbook, optionally saves a backup copy,
        /// converts its buttons, saves it only when something was converted, and always closes it
        /// without saving again. Every problem is appended to errors with the file path in front,
        /// and one bad file never stops the loop.
        /// </summary>
        public static void ProcessWorkbookFiles(Application application, List<string> files, List<string> errors, bool saveCopies = false, string copyFolder = "")
        {
            if (files.Count > 0)
            {
                // copyFolder is made to end with the Messages.jE() suffix so that a relative path
                // can be appended straight after it. This also happens when saveCopies is false,
                // where the value is not used.
                bool missingSeparator = !copyFolder.EndsWith(Messages.jE());
                if (missingSeparator)
                {
                    copyFolder = copyFolder + Messages.jE();
                }
                foreach (string current in files)
                {
                    Workbook workbook;
                    try
                    {
                        // If opening fails, the file is logged, recorded in errors and skipped. No
                        // backup and no conversion is attempted for it.
                        workbook = application.Workbooks.Open(current, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                    catch (Exception ex)
                    {
                        AddIn.Error(ex, Messages.aCg(), new object[]
                        {
                            current
                        });
                        errors.Add(current + Messages.aCH() + ex.Message);
                        continue;
                    }
                    if (saveCopies)
                    {
                        // The root is cut off the source path so the backup mirrors the original
                        // folder tree under copyFolder. For example, with a path of C:\Data\a.xls
                        // the root is C:\, relativePath is Data\a.xls, and copyPath is copyFolder
                        // followed by Data\a.xls.
                        string relativePath = current.Substring(System.IO.Path.GetPathRoot(current).Length);
                        string copyPath = copyFolder + relativePath;
                        // The backup is written before any conversion, so it holds the unconverted
                        // workbook. A failed backup is only recorded in errors, and the conversion
                        // still goes ahead.
                        SaveWorkbookCopy(workbook, copyPath, errors);
                    }
                    int converted = 0;
                    try
                    {
                        List<string> workbookErrors = new List<string>();
                        // Errors are collected in a separate list first so each one can be
                        // prefixed with the file path and the Messages.cd() separator before it
                        // joins the shared list.
                        converted = ConvertWorkbookButtons(application, workbook, workbookErrors);
                        errors.AddRange(workbookErrors.Select((string x) => current + Messages.cd() + x));
                    }
                    catch (Exception ex)
                    {
                        AddIn.Error(ex, Messages.aCh(), new object[]
                        {
                            current
                        });
                        errors.Add(current + Messages.aCI() + ex.Message);
                    }
                    // The workbook is saved only when at least one button was converted, so files
                    // without convertible buttons stay unchanged on disk.
                    bool anyConverted = converted > 0;
                    if (anyConverted)
                    {
                        AddIn.Info(Messages.aCi(), new object[]
                        {
                            converted,
                            current
                        });
                        try
                        {
                            // The converted workbook is saved under the same path with the
                            // extension from Messages.fG(), in macro-enabled format. That format
                            // keeps the VBA handlers that AddMacro wrote and that the new shapes
                            // call through OnAction.
                            string fileName = System.IO.Path.ChangeExtension(current, Messages.fG());
                            workbook.SaveAs(fileName, XlFileFormat.xlOpenXMLWorkbookMacroEnabled, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, XlSaveConflictResolution.xlLocalSessionChanges, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        }
                        catch (Exception ex)
                        {
                            AddIn.Error(ex, Messages.aCJ(), new object[]
                            {
                                current
                            });
                            errors.Add(current + Messages.aCj() + ex.Message);
                        }
                    }
                    // Alerts are switched off so that closing without saving cannot raise a prompt
                    // that would stall the batch. Close(false) discards any unsaved state, because
                    // the successful path has already been written by SaveAs.
                    bool displayAlerts = application.DisplayAlerts;
                    application.DisplayAlerts = false;
                    try
                    {
                        workbook.Close(false, Type.Missing, Type.Missing);
                    }
                    finally
                    {
                        application.DisplayAlerts = displayAlerts;
                    }
                }
            }
        }
        
        /// <summary>
        /// Reports whether any worksheet holds an OLE object whose progID equals Messages.aCk(),
        /// which is the same test ConvertWorkbookButtons uses to pick buttons to convert. A null
        /// workbook returns false. The answer is cached per workbook key and stays until
        /// ForgetWorkbook removes it, so later changes to the workbook are not seen until then.
        /// </summary>
        public static bool WorkbookHasButtons(Workbook workbook)
        {
            bool result;
            if (workbook == null)
            {
                result = false;
            }
            else
            {
                string key = GetWorkbookKey(workbook);
                bool cached;
                if (key != null && WorkbookButtonMigrator.hasButtonsCache.TryGetValue(key, out cached))
                {
                    result = cached;
                }
                else
                {
                    bool found = false;
                    bool hasWorksheets = workbook.Worksheets != null;
                    if (hasWorksheets)
                    {
                        foreach (Worksheet worksheet in workbook.Worksheets)
                        {
                            // OLEObjects is read through an as-cast, so a sheet whose result is
                            // not an OLEObjects collection is skipped instead of throwing.
                            OLEObjects oleObjects = worksheet.OLEObjects(Type.Missing) as OLEObjects;
                            if (oleObjects != null)
                            {
                                foreach (OLEObject oleObject in oleObjects)
                                {
                                    string progId;
                                    try
                                    {
                                        // Reading progID can throw for some embedded objects.
                                        // Those objects are logged at debug level and skipped, so
                                        // one unreadable object does not hide a button later on
                                        // the same sheet.
                                        progId = oleObject.progID;
                                    }
                                    catch (Exception ex)
                                    {
                                        AddIn.Debug(ex, Messages.aCK(), new object[]
                                        {
                                            worksheet.Name
                                        });
                                        continue;
                                    }
                                    if (progId == Messages.aCk())
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                // The inner break only leaves the object loop. This second check
                                // also ends the worksheet loop, because one match is enough to
                                // answer true.
                                if (found)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    // The answer, true or false, is stored only when a key could be read. Without
                    // a key, every call rescans the sheets.
                    if (key != null)
                    {
                        WorkbookButtonMigrator.hasButtonsCache[key] = found;
                    }
                    result = found;
                }
            }
            return result;
        }
        
        /// <summary>
        /// Converts the active workbook and returns a ready-to-show message, setting hasErrors when
        /// anything went wrong. hasErrors starts as true so that the early returns, for no active
        /// workbook or a conversion exception, both report an error.
        /// </summary>
        public static string ProcessActiveWorkbook(Application application, out bool hasErrors)
        {
            hasErrors = true;
            Workbook workbook = application.ActiveWorkbook;
            string result;
            if (workbook == null)
            {
                result = Messages.aCL();
            }
            else
            {
                List<string> list = new List<string>();
                int converted;
                try
                {
                    converted = ConvertWorkbookButtons(application, workbook, list);
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, Messages.aCl(), new object[]
                    {
                        workbook.Name
                    });
                    result = Messages.aCM() + ex.Message;
                    return result;
                }
                // Partial success is still reported as an error. For example, 3 conversions and 2
                // errors give the formatted count message followed by a blank line and the error
                // summary.
                hasErrors = (list.Count > 0);
                if (hasErrors)
                {
                    result = ((converted > 0) ? string.Format(Messages.aCN(), converted) : Messages.aCm()) + Environment.NewLine + Environment.NewLine + BuildSummaryMessage(list);
                }
                else if (converted > 0)
                {
                    result = string.Format(Messages.aCn(), converted);
                }
                else
                {
                    result = Messages.aCO();
                }
            }
            return result;
        }
        
        /// <summary>
        /// Formats an error list for display: duplicates are removed, at most 10 entries are
        /// listed, each with the Messages.ew() prefix, and a count line covers the rest. For
        /// example, 13 distinct errors print 10 lines and then the Messages.aCo() line formatted
        /// with 3. A closing text from Messages.aCP() always ends the message, even when the list
        /// is empty.
        /// </summary>
        public static string BuildSummaryMessage(List<string> errors)
        {
            List<string> list = errors.Distinct<string>().ToList<string>();
            StringBuilder stringBuilder = new StringBuilder();
            foreach (string current in list.Take(10))
            {
                stringBuilder.AppendLine(Messages.ew() + current);
            }
            bool hasMore = list.Count > 10;
            if (hasMore)
            {
                stringBuilder.AppendLine(string.Format(Messages.aCo(), list.Count - 10));
            }
            stringBuilder.AppendLine();
            stringBuilder.Append(Messages.aCP());
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Converts every matching button in the workbook and returns how many succeeded. Workbook
        /// structure protection and each sheet's content protection are removed first and reapplied
        /// afterwards. Protection errors are held back and only reported when a button on that
        /// workbook or sheet is actually found, so protected sheets without buttons add nothing to
        /// errors.
        /// </summary>
        public static int ConvertWorkbookButtons(Application application, Workbook workbook, List<string> errors)
        {
            bool protectStructure = workbook.ProtectStructure;
            AddIn.Debug(Messages.aCp(), new object[]
            {
                workbook.Name,
                protectStructure.ToString()
            });
            string workbookProtectionError = null;
            bool removeWorkbookProtection = false;
            // Unprotect is called without a password. If that fails, conversion still goes ahead
            // and the failure is kept as a pending error instead of aborting.
            if (protectStructure)
            {
                try
                {
                    workbook.Unprotect(Type.Missing);
                    removeWorkbookProtection = true;
                }
                catch (Exception ex)
                {
                    AddIn.Warn(ex, Messages.aCQ(), new object[]
                    {
                        workbook.Name
                    });
                    // This message is only added to errors by AddPendingError when the first
                    // button in the workbook is reached.
                    workbookProtectionError = Messages.aCq() + ex.Message;
                }
            }
            AddIn.Debug(Messages.aCR(), new object[]
            {
                workbook.Name
            });
            int num = 0;
            // Each sheet gets its own protection state: it is unprotected, its buttons are
            // converted, and it is protected again before the next sheet is handled.
            foreach (Worksheet worksheet in workbook.Worksheets)
            {
                bool protectContents = worksheet.ProtectContents;
                AddIn.Debug(Messages.aCr(), new object[]
                {
                    workbook.Name,
                    worksheet.Name,
                    protectContents.ToString()
                });
                string sheetProtectionError = null;
                bool removeSheetProtection = false;
                if (protectContents)
                {
                    try
                    {
                        worksheet.Unprotect(Type.Missing);
                        removeSheetProtection = true;
                    }
                    catch (Exception ex)
                    {
                        AddIn.Warn(ex, Messages.aCS(), new object[]
                        {
                            workbook.Name,
                            worksheet.Name
                        });
                        // This is kept pending like the workbook error, but per sheet. It reaches
                        // errors at most once, and only if this sheet has a matching button.
                        sheetProtectionError = worksheet.Name + Messages.aCs() + ex.Message;
                    }
                }
                AddIn.Debug(Messages.aCT(), new object[]
                {
                    worksheet.Name
                });
                OLEObjects oleObjects = worksheet.OLEObjects(Type.Missing) as OLEObjects;
                if (oleObjects != null)
                {
                    foreach (OLEObject item in oleObjects.Cast<OLEObject>().ToList())
                    {
                        string itemProgID;
                        try
                        {
                            itemProgID = item.progID;
                        }
                        catch (Exception ex)
                        {
                            AddIn.Debug(ex, Messages.aCt(), new object[]
                            {
                                worksheet.Name
                            });
                            continue;
                        }
                        if (itemProgID == Messages.aCk())
                        {
                            AddIn.Debug(Messages.aCU(), new object[]
                            {
                                workbook.Name,
                                worksheet.Name,
                                item.Name
                            });
                            // Flushing the pending errors before each conversion makes each
                            // held-back message appear once, right before the first affected
                            // button's own errors. AddPendingError clears the variable after
                            // adding it, so later buttons add nothing.
                            AddPendingError(errors, ref workbookProtectionError);
                            AddPendingError(errors, ref sheetProtectionError);
                            // A false result means ConvertOleButton has already recorded its own
                            // error, so only successes are counted here.
                            bool converted = ConvertOleButton(application, worksheet, item, errors);
                            if (converted)
                            {
                                num++;
                            }
                        }
                    }
                }
                // Protection is reapplied whenever the sheet started protected, even if Unprotect
                // failed. All options are left missing, so the sheet is protected without a
                // password.
                if (protectContents)
                {
                    try
                    {
                        AddIn.Debug(Messages.aCu(), new object[]
                        {
                            workbook.Name,
                            worksheet.Name
                        });
                        worksheet.Protect(Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                    catch (Exception ex)
                    {
                        AddIn.Error(ex, Messages.aCV(), new object[]
                        {
                            workbook.Name,
                            worksheet.Name
                        });
                        // A reapply failure is reported only when this code actually removed the
                        // protection. If the sheet stayed protected all along, the failure is only
                        // logged.
                        if (removeSheetProtection)
                        {
                            errors.Add(worksheet.Name + Messages.aCv() + ex.Message);
                        }
                    }
                }
            }
            // The workbook structure is reprotected in the same way and with the same rule: an
            // error is reported only if Unprotect had succeeded earlier.
            if (protectStructure)
            {
                try
                {
                    AddIn.Debug(Messages.aCW(), new object[]
                    {
                        workbook.Name
                    });
                    workbook.Protect(Type.Missing, Type.Missing, Type.Missing);
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, Messages.aCw(), new object[]
                    {
                        workbook.Name
                    });
                    if (removeWorkbookProtection)
                    {
                        errors.Add(Messages.aCX() + ex.Message);
                    }
                }
            }
            return num;
        }
        
        /// <summary>
        /// Adds a held-back message to errors and clears it through the ref parameter, so repeated
        /// calls for later buttons add nothing.
        /// </summary>
        private static void AddPendingError(List<string> errors, ref string pendingError)
        {
            if (pendingError != null)
            {
                errors.Add(pendingError);
                pendingError = null;
            }
        }

        /// <summary>
        /// Converts one ActiveX button into a textbox shape and returns whether it succeeded. The
        /// first phase only reads the control's properties into a new action with a freshly
        /// generated ID; if it fails, nothing in the workbook has changed yet. The second phase
        /// adds the macro, the shape and the stored JSON, and deletes the old control last, so any
        /// earlier failure leaves the original control in place.
        /// </summary>
        public static bool ConvertOleButton(Application application, Worksheet worksheet, OLEObject oleObject, List<string> errors)
        {
            AddIn.Debug(Messages.aCx(), new object[]
            {
                oleObject.Name,
                worksheet.Name
            });
            TM1Action tM1Action;
            dynamic @object;
            string text;
            try
            {
                // The ActiveX control is accessed late-bound through dynamic. Every property read
                // below fails at run time if the control lacks it or holds an incompatible type,
                // and the catch turns that into a recorded error.
                @object = oleObject.Object;
                // The generated ID is used as the action's key, the shape name suffix, and the
                // argument written into the macro and the OnAction string, which links those
                // pieces together.
                text = Pelbedex.TM1.Button.Button.GenerateButtonID();
                tM1Action = new TM1Action(text);
                tM1Action.Value.TiAction.ConfirmMessage = (string)@object.ConfirmMessage;
                tM1Action.Value.TiAction.FailureMessage = (string)@object.FailureMessage;
                List<List<string>> list = new List<List<string>>();
                // The control stores parameters as three parallel tab-separated strings. Splitting
                // an empty string yields one empty element, so a control with no parameters
                // produces a single row of empty strings.
                List<string> parameterNames = (@object.ParameterNames as string).Split(new char[]
                {
                    '\t'
                }).ToList<string>();
                List<string> parameterTypes = (@object.ParameterTypes as string).Split(new char[]
                {
                    '\t'
                }).ToList<string>();
                List<string> parameterValues = (@object.ParameterValues as string).Split(new char[]
                {
                    '\t'
                }).ToList<string>();
                // Rows are built only when all three lists have the same length. Otherwise
                // ParameterLiterals is left unset rather than filled with misaligned values.
                bool sameCount = parameterNames.Count == parameterTypes.Count && parameterNames.Count == parameterValues.Count;
                if (sameCount)
                {
                    for (int k = 0; k < parameterNames.Count; k++)
                    {
                        // Each row has the layout name, null, type, value, value. For example,
                        // names "A\tB", types "S\tN" and values "x\t1" give the rows [A, null, S,
                        // x, x] and [B, null, N, 1, 1].
                        List<string> item = new List<string>
                        {
                            parameterNames[k],
                            null,
                            parameterTypes[k],
                            parameterValues[k],
                            parameterValues[k]
                        };
                        list.Add(item);
                    }
                    tM1Action.Value.TiAction.ParameterLiterals = list;
                }
                tM1Action.Value.TiAction.ProcessName = (string)@object.ProcessName;
                tM1Action.Value.TiAction.ProcessNameFormula = (string)@object.ProcessNameFormula;
                tM1Action.Value.TiAction.ProcessParamFormula = (string)@object.ProcessParamFormula;
                tM1Action.Value.TiAction.ProcessRecalc = (int)@object.ProcessRecalc;
                tM1Action.Value.TiAction.ServerName = (string)@object.ServerName;
                tM1Action.Value.TiAction.ShowConfirmMessage = (bool)@object.ShowConfirmMessage;
                tM1Action.Value.TiAction.ShowFailureMessage = (bool)@object.ShowFailureMessage;
                tM1Action.Value.TiAction.ShowSuccessMessage = (bool)@object.ShowSuccessMessage;
                tM1Action.Value.TiAction.SuccessMessage = (string)@object.SuccessMessage;
                tM1Action.Value.TiAction.UseFormula = (bool)@object.UseFormula;
                tM1Action.Value.TiAction.UserReferenceForServerName = (bool)@object.UserReferenceForServerName;
                tM1Action.Value.Appearance.BackColor = (long)@object.BackColor;
                tM1Action.Value.Appearance.Caption = (string)@object.Caption;
                tM1Action.Value.Appearance.DisplayHyperlink = (bool)@object.DisplayHyperlink;
                tM1Action.Value.Appearance.ForeColor = (long)@object.ForeColor;
                tM1Action.Value.Appearance.ImageName = (string)@object.ImageName;
                tM1Action.Value.Appearance.ResizeButtonToCaption = (bool)@object.ResizeButtonToCaption;
                tM1Action.Value.Appearance.UseImage = (bool)@object.UseImage;
                tM1Action.Value.AutoRecalc = (bool)@object.AutoRecalc;
                tM1Action.Value.DoNavigate = (bool)@object.DoNavigate;
                tM1Action.Value.DoReCalcOnly = (bool)@object.DoReCalcOnly;
                tM1Action.Value.DoRunTI = (bool)@object.DoRunTI;
                tM1Action.Value.ID = text;
                tM1Action.Value.PreRecalc = (int)@object.PreRecalc;
                tM1Action.Value.Version = (string)@object.Version;
                tM1Action.Value.NavigationAction.AutoTitles = (bool)@object.AutoTitles;
                tM1Action.Value.NavigationAction.IsMappingFormula = (bool)@object.IsMappingFormula;
                List<List<string>> list2 = new List<List<string>>();
                // Navigation mappings use six parallel tab-separated strings. They are read the
                // same way as the parameters and combined only when all six lengths match.
                List<string> type = (@object.TypeLiterals as string).Split(new char[]
                {
                    '\t'
                }).ToList<string>();
                List<string> dimension1 = (@object.Dimensions1 as string).Split(new char[]
                {
                    '\t'
                }).ToList<string>();
                List<string> type2 = (@object.TypeLiterals2 as string).Split(new char[]
                {
                    '\t'
                }).ToList<string>();
                List<string> mdxSelect = (@object.MDXSelects as string).Split(new char[]
                {
                    '\t'
                }).ToList<string>();
                List<string> mdxSelect2 = (@object.MDXSelects2 as string).Split(new char[]
                {
                    '\t'
                }).ToList<string>();
                List<string> mdxSelect3 = (@object.MDXSelects3 as string).Split(new char[]
                {
                    '\t'
                }).ToList<string>();
                bool sameMappingCount = type.Count == dimension1.Count && type.Count == type2.Count && type.Count == mdxSelect.Count && type.Count == mdxSelect2.Count && type.Count == mdxSelect3.Count;
                if (sameMappingCount)
                {
                    for (int l = 0; l < type.Count; l++)
                    {
                        // Both type columns start at the Messages.Z() value, so a type that
                        // matches none of the three compared codes is stored with that value.
                        string text2 = Messages.Z();
                        string text3 = Messages.Z();
                        string type3 = type[l];
                        if (type3 == Messages.cM())
                        {
                            text2 = Messages.Jk();
                        }
                        else if (type3 == Messages.cm())
                        {
                            text2 = Messages.aCc();
                        }
                        else if (type3 == Messages.cN())
                        {
                            text2 = Messages.mK();
                        }
                        type3 = type2[l];
                        if (type3 == Messages.cM())
                        {
                            text3 = Messages.Jk();
                        }
                        else if (type3 == Messages.cm())
                        {
                            text3 = Messages.aCD();
                        }
                        else if (type3 == Messages.cN())
                        {
                            text3 = Messages.cL();
                        }
                        // Each mapping row holds seven entries: the first translated type, the
                        // dimension, the second translated type, the three MDX selects, and a
                        // trailing null.
                        List<string> item2 = new List<string>
                        {
                            text2,
                            dimension1[l],
                            text3,
                            mdxSelect[l],
                            mdxSelect2[l],
                            mdxSelect3[l],
                            null
                        };
                        list2.Add(item2);
                    }
                    tM1Action.Value.NavigationAction.MappingLiterals = list2;
                }
                tM1Action.Value.NavigationAction.ReplaceWindow = (bool)@object.ReplaceWindow;
                tM1Action.Value.NavigationAction.TargetWorkbookName = (string)@object.TargetWorkbookName;
                tM1Action.Value.NavigationAction.TargetWorksheetName = (string)@object.TargetWorksheetName;
                tM1Action.Value.NavigationAction.UseApporg = (bool)@object.UseApporg;
                tM1Action.Value.NavigationAction.WorksheetRecalc = (int)@object.WorksheetRecalc;
            }
            catch (Exception ex)
            {
                string text4 = ex.Message;
                AddIn.Error(ex, Messages.acs(), new object[]
                {
                    worksheet.Name
                });
                errors.Add(worksheet.Name + Messages.acT() + text4);
                return false;
            }
            // macroAdded tells the catch block whether the failure came from AddMacro itself or
            // from a later step.
            bool macroAdded = false;
            try
            {
                string text5 = AddMacro(application, worksheet, text);
                macroAdded = true;
                // The worksheet's current action list is read before the new action is appended,
                // so the JSON written later contains the existing actions plus this one.
                CustomProperties customProperties = worksheet.CustomProperties;
                List<TM1Action> tM1Actions = Helper.GetTM1Actions(worksheet);
                // This is a late-bound call to a static AddIn member named by Messages.bv(),
                // passing the control's Top and Left positions.
                InvokeAddIn(Messages.bv(), Messages.act(), (object)@object.Top, (object)@object.Left);
                // The textbox takes the old control's exact position and size, so the new button
                // appears where the old one was.
                Shape shape = worksheet.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, @object.Left, @object.Top, @object.Width, @object.Height);
                shape.Name = Messages.eH() + text;
                // OnAction is the sheet module's name, the Messages.acw() separator and the button
                // ID. The module name comes from AddMacro, which wrote the handler into that
                // module.
                shape.OnAction = text5 + Messages.acw() + text;
                shape.TextFrame.Characters(Type.Missing, Type.Missing).Text = tM1Action.Value.Appearance.Caption;
                shape.TextFrame2.TextRange.ParagraphFormat.Alignment = MsoParagraphAlignment.msoAlignCenter;
                shape.TextFrame2.VerticalAnchor = MsoVerticalAnchor.msoAnchorMiddle;
                // Copying font, colours and border is best effort: a failure here only logs a
                // warning, and the button is still converted with default styling.
                try
                {
                    dynamic font = @object.Font;
                    bool bold = (bool)font.Bold;
                    bool italic = (bool)font.Italic;
                    // Bold and italic are only switched on, never off, so the textbox keeps its
                    // own default when the control's flag is false.
                    if (bold)
                    {
                        shape.TextFrame2.TextRange.Font.Bold = MsoTriState.msoTrue;
                    }
                    if (italic)
                    {
                        shape.TextFrame2.TextRange.Font.Italic = MsoTriState.msoTrue;
                    }
                    shape.TextFrame2.TextRange.Font.Name = font.Name;
                    shape.TextFrame2.TextRange.Font.Size = (float)font.Size;
                    // The colour values from the control are cast to int for the shape's RGB
                    // properties.
                    shape.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = (int)@object.ForeColor;
                    shape.Line.Weight = oleObject.ShapeRange.Line.Weight;
                    shape.Line.ForeColor.RGB = oleObject.ShapeRange.Line.ForeColor.RGB;
                    shape.Line.BackColor.RGB = oleObject.ShapeRange.Line.BackColor.RGB;
                    object backColor = @object.BackColor;
                    shape.Fill.ForeColor.RGB = (int)(dynamic)backColor;
                }
                catch (Exception ex)
                {
                    AddIn.Warn(ex, Messages.acZ(), new object[]
                    {
                        tM1Action.Value.Appearance.Caption
                    });
                }
                // The picture is copied only when the control's picture has a non-zero handle. It
                // is turned into a bitmap, saved to a file in the temp folder, and loaded as the
                // shape's fill. Any failure only warns.
                try
                {
                    object picture = @object.Picture;
                    int handle = ((IPictureDisp)(dynamic)picture).Handle;
                    if (handle != 0)
                    {
                        using (Bitmap bitmap = Bitmap.FromHbitmap(new IntPtr(handle)))
                        {
                            string text7 = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Messages.aDA());
                            try
                            {
                                bitmap.Save(text7);
                                shape.Fill.UserPicture(text7);
                            }
                            finally
                            {
                                File.Delete(text7);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AddIn.Warn(ex, Messages.aDa(), new object[]
                    {
                        tM1Action.Value.Appearance.Caption
                    });
                }
                tM1Actions.Add(tM1Action);
                AddIn.Debug(Messages.aDB(), new object[]
                {
                    worksheet.Name
                });
                // The whole action list is serialized and written back into the single custom
                // property named by Messages.fd(). An existing property is updated in place, and a
                // new one is added only when none exists, so the sheet never holds two such
                // properties from this code.
                string value = JsonConvert.SerializeObject(tM1Actions);
                bool propertyFound = false;
                foreach (CustomProperty customProperty in customProperties)
                {
                    if (customProperty.Name == Messages.fd())
                    {
                        customProperty.Value = value;
                        propertyFound = true;
                        break;
                    }
                }
                if (!propertyFound)
                {
                    customProperties.Add(Messages.fd(), value);
                }
                AddIn.Debug(Messages.aDb(), new object[]
                {
                    oleObject.Name
                });
                // The original control is deleted only after the macro, the shape and the stored
                // JSON are all in place.
                oleObject.Delete();
            }
            catch (Exception ex)
            {
                string text4;
                // A failure with the HResult checked here, before any macro was added, gets the
                // fixed Messages.aDC() text in errors. All other failures get the exception
                // message behind the Messages.aDd() prefix.
                bool vbaAccessDenied = !macroAdded && ex.HResult == -2146827284;
                if (vbaAccessDenied)
                {
                    text4 = Messages.aDC();
                    AddIn.Error(ex, Messages.aDc(), new object[]
                    {
                        worksheet.Name,
                        oleObject.Name,
                        text4
                    });
                }
                else
                {
                    text4 = ex.Message;
                    AddIn.Error(ex, Messages.aDD(), new object[]
                    {
                        worksheet.Name,
                        oleObject.Name
                    });
                    text4 = Messages.aDd() + text4;
                }
                errors.Add(worksheet.Name + Messages.cd() + text4);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A cached dynamic call site for InvokeAddIn, created on first use and reused by every
        /// later call.
        /// </summary>
        private static CallSite<Action<CallSite, Type, string, object, object>> addInCallSite;

        /// <summary>
        /// Invokes a static AddIn member by name with a message and two late-bound arguments. The
        /// binder is built only once, from the memberName of the first call, so every caller must
        /// pass the same member name.
        /// </summary>
        private static void InvokeAddIn(string memberName, string message, object first, object second)
        {
            if (addInCallSite == null)
            {
                // The first argument info marks the target as a static type, and the message is
                // bound by its compile-time type. The two object arguments are bound by their
                // run-time types.
                addInCallSite = CallSite<Action<CallSite, Type, string, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, memberName, null, typeof(WorkbookButtonMigrator), new CSharpArgumentInfo[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                }));
            }
            addInCallSite.Target(addInCallSite, typeof(AddIn), message, first, second);
        }

        /// <summary>
        /// Adds a button shape exactly over the current selection by calling AddButtonShape without
        /// an offset.
        /// </summary>
        public static void AddButton(Application application, Worksheet worksheet, TM1Action action)
        {
            AddButtonShape(application, worksheet, action, false);
        }

        /// <summary>
        /// Creates a textbox button for an existing action, hooks it to a new macro, and appends
        /// the action to the worksheet's stored JSON list. With offset, the shape is moved 10
        /// points right and down from the selection; for example, a selection at Left 100, Top 20
        /// gives a shape at 110, 30 with the same size. Failures are shown in a message box rather
        /// than thrown.
        /// </summary>
        public static void AddButtonShape(Application application, Worksheet worksheet, TM1Action action, bool offset)
        {
            try
            {
                string key = action.Key;
                int num = 10;
                // The macro is added before the shape and the JSON, so if AddMacro throws, no
                // shape or stored action is created.
                string arg = AddMacro(application, worksheet, key);
                CustomProperties customProperties = worksheet.CustomProperties;
                List<TM1Action> tM1Actions = Helper.GetTM1Actions(worksheet);
                dynamic selection = application.Selection;
                Shape shape = null;
                if (selection != null)
                {
                    if (offset)
                    {
                        shape = worksheet.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, selection.Left + num, selection.Top + num, selection.Width, selection.Height);
                    }
                    else
                    {
                        shape = worksheet.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, selection.Left, selection.Top, selection.Width, selection.Height);
                    }
                }
                else
                {
                    // Without a selection, the shape gets a fixed default of 100 by 40 points,
                    // placed 50 points from the left and top.
                    shape = worksheet.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 50f, 50f, 100f, 40f);
                }
                shape.Name = Messages.eH() + key;
                shape.OnAction = arg + Messages.acw() + key;
                shape.TextFrame.Characters(Type.Missing, Type.Missing).Text = action.Value.Appearance.Caption;
                shape.TextFrame2.TextRange.ParagraphFormat.Alignment = MsoParagraphAlignment.msoAlignCenter;
                shape.TextFrame2.VerticalAnchor = MsoVerticalAnchor.msoAnchorMiddle;
                tM1Actions.Add(action);
                string value = JsonConvert.SerializeObject(tM1Actions);
                bool propertyFound = false;
                foreach (CustomProperty customProperty in customProperties)
                {
                    if (customProperty.Name == Messages.fd())
                    {
                        customProperty.Value = value;
                        propertyFound = true;
                        break;
                    }
                }
                if (!propertyFound)
                {
                    customProperties.Add(Messages.fd(), value);
                }
            }
            catch (Exception ex)
            {
                string arg2;
                // For the checked HResult, the fixed Messages.aDE() text is shown without logging.
                // Any other exception is logged and its message is shown.
                bool vbaAccessDenied = ex.HResult == -2146827284;
                if (vbaAccessDenied)
                {
                    arg2 = Messages.aDE();
                }
                else
                {
                    arg2 = ex.Message;
                    AddIn.Error(ex, Messages.aDe(), new object[]
                    {
                        worksheet.Name
                    });
                }
                MessageBox.Show(arg2, Messages.HN(), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        
        /// <summary>
        /// Appends a handler for buttonId to the worksheet's own code module and returns that
        /// module's name, which callers use as the OnAction prefix. Reading VBProject can throw
        /// when Excel denies programmatic access to the VBA project, so callers wrap this call in a
        /// catch.
        /// </summary>
        private static string AddMacro(Application application, Worksheet worksheet, string buttonId)
        {
            AddIn.Debug(Messages.aDF(), new object[]
            {
                buttonId
            });
            // The sheet's Parent is used as its workbook, with the active workbook as a fallback
            // when that cast gives null.
            Workbook workbook = worksheet.Parent as Workbook ?? application.ActiveWorkbook;
            VBComponent vBComponent = FindSheetComponent(workbook.VBProject.VBComponents, worksheet);
            CodeModule codeModule = vBComponent.CodeModule;
            StringBuilder stringBuilder = new StringBuilder();
            // The handler text comes from three templates, two of which are formatted with
            // buttonId, joined by newlines. AddFromString inserts it into the module, so each call
            // adds one more handler.
            stringBuilder.AppendFormat(Messages.aDf(), buttonId);
            stringBuilder.Append(Environment.NewLine);
            stringBuilder.AppendFormat(Messages.aDG(), buttonId);
            stringBuilder.Append(Environment.NewLine);
            stringBuilder.Append(Messages.aDg());
            codeModule.AddFromString(stringBuilder.ToString());
            return codeModule.Name;
        }
        
        /// <summary>
        /// Finds the sheet's VBA document module, first by the sheet's CodeName and then by
        /// scanning document components for one whose Messages.Bl() property equals the sheet name.
        /// Each failed attempt is only logged, and the method throws only when no component
        /// matches.
        /// </summary>
        private static VBComponent FindSheetComponent(VBComponents components, Worksheet worksheet)
        {
            string codeName = null;
            try
            {
                codeName = worksheet.CodeName;
            }
            catch (Exception ex)
            {
                AddIn.Debug(ex, Messages.aDH(), new object[]
                {
                    worksheet.Name
                });
            }
            // CodeName can be empty or unreadable, for example when the lookup fails. In that case
            // the direct lookup is skipped and only the scan is used.
            if (!string.IsNullOrEmpty(codeName))
            {
                try
                {
                    VBComponent vBComponent = components.Item(codeName);
                    return vBComponent;
                }
                catch (Exception ex)
                {
                    AddIn.Debug(ex, Messages.aDh(), new object[]
                    {
                        codeName,
                        worksheet.Name
                    });
                }
            }
            foreach (VBComponent vBComponent2 in components)
            {
                // Only document-type components are checked, and the name comparison is ordinal
                // and case-sensitive.
                if (vBComponent2.Type == vbext_ComponentType.vbext_ct_Document)
                {
                    try
                    {
                        bool sameSheet = string.Equals(vBComponent2.Properties.Item(Messages.Bl()).Value as string, worksheet.Name, StringComparison.Ordinal);
                        if (sameSheet)
                        {
                            return vBComponent2;
                        }
                    }
                    catch (Exception ex)
                    {
                        AddIn.Debug(ex, Messages.aDI(), new object[]
                        {
                            vBComponent2.Name
                        });
                    }
                }
            }
            throw new InvalidOperationException(string.Format(Messages.aDi(), worksheet.Name));
        }

        /// <summary>
        /// Writes a copy of the open workbook to path, creating missing folders first. SaveCopyAs
        /// leaves the open workbook's own path and saved state as they were. Failures are recorded
        /// in errors instead of thrown, so the caller goes on with the conversion.
        /// </summary>
        public static void SaveWorkbookCopy(Workbook workbook, string path, List<string> errors)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                workbook.SaveCopyAs(path);
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, Messages.aDJ(), new object[]
                {
                    path
                });
                errors.Add(Messages.aDj() + path + Messages.aDK() + ex.Message);
            }
        }
        
        /// <summary>
        /// Maps a workbook key to the last WorkbookHasButtons answer. The comparer ignores case, so
        /// paths that differ only in letter case share one entry.
        /// </summary>
        private static readonly Dictionary<string, bool> hasButtonsCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }
}
