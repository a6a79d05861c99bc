/*
 * Keeps, per open Excel workbook name, a WorkbookInfo record and its list of SheetInfo records in
 * a static dictionary created on the first AddWorkbook call. AddWorkbook builds the record through
 * CreateWorkbookInfo, which calls DetectBookType and GetDocumentProperty. It then runs
 * AnalyseSheet on every worksheet, sets a count from CountReportSheets, stores the record and
 * hands the workbook to WorkbookTracker.A. The Record*, MarkAccessed*, Find and Get methods later
 * look the record up by workbook name and change it in place. They do nothing, or log an error,
 * for a book never added or already dropped by RemoveWorkbook.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace App.FormulaWriteBack
{
    /// <summary>
    /// Keeps the registration of the open workbooks and their worksheets.
    /// </summary>
	static class CacheManager
    {
        /// <summary>
        /// Contains the registed books - were a new book is opened, or a new worksheet is created the method registers this.
        /// </summary>
        private static Dictionary<String, WorkbookInfo> registeredBooks;

        #region private methods.
        /// <summary>
        /// Used to retrieve the Document properties of the Excel.Workbook.
        /// </summary>
        /// <param name="liWBook">Provides acces to the Excel.Workbook being analyzed</param>
        /// <param name="propName">Provides name of Document Property being retrieved.</param>
        /// <returns>A String containing the value of the requested property.</returns>
        private static String GetDocumentProperty(Microsoft.Office.Interop.Excel.Workbook liWBook, String propName)
        {
            // Returned unchanged when neither the built-in nor the custom property collection
            // yields the named property.
            String liPropValue = Localization.Messages.y();

            try
            {
                // Built-in properties are tried first. Indexing a name that is not there throws,
                // and the search moves on to the custom properties. A built-in property that
                // exists is returned even if its value is empty, and the custom collection is then
                // not read.
                DocumentProperty liProperty = liWBook.BuiltinDocumentProperties[propName];
                liPropValue = liProperty.Value;
            }
            catch (Exception liEXcep)
            {
                Pelbedex.TM1.AddIn.Debug(liEXcep);

                try
                {
                    // A failure here is only logged, and the default value is kept.
                    DocumentProperty liCustomProperty = liWBook.CustomDocumentProperties[propName];
                    liPropValue = liCustomProperty.Value;
                }
                catch (Exception liEXcep2)
                {
                    Pelbedex.TM1.AddIn.Debug(liEXcep2);
                }
            }

            return liPropValue;
        }

        /// <summary>
        /// Method to calculate the number of results in the sheet reports.
        /// </summary>
        private static Int32 CountReportSheets(WorkbookInfo liSheetReport)
        {
            Int32 ri = 0;

            // A null book, a null sheet list and an empty list all give 0.
            if (liSheetReport != null && liSheetReport.M() != null && liSheetReport.M().Count > 0)
            {
                foreach (SheetInfo liSheetConnection in liSheetReport.M())
                {
                    // Only sheets whose c() differs from AddInConstants.G are counted, so three
                    // sheets of which one has c() equal to G give 2.
                    if (!liSheetConnection.c().Equals(AddInConstants.G))
                    {
                        ri++;
                    }
                }
            }

            return ri;
        }

        /// <summary>
        /// Method to identify the type of book;
        ///  - If it is an existing file, determine the path;
        ///  - If it is a new book, determine the path;
        ///  - No path, not saved.
        /// </summary>
        private static void DetectBookType(Workbook workBook, WorkbookInfo bookInfo)
        {
            // The first branch applies only when the full name contains this environment
            // variable's value and the name starts with Localization.Messages.kV().
            String riTestString = Environment.GetEnvironmentVariable(AddInConstants.E);
           Pelbedex.TM1.AddIn.Debug(Localization.Messages.ku(), riTestString, workBook.FullName, workBook.Name);

            if (workBook.FullName.Contains(riTestString) && workBook.Name.StartsWith(Localization.Messages.kV()))
            {
                bookInfo.f(Localization.Messages.kv());

                // Property kW is read first, and kX only when kW gives null or an empty string.
                String str = GetDocumentProperty(workBook, Localization.Messages.kW());
               Pelbedex.TM1.AddIn.Debug(Localization.Messages.kw(), (object) str);

                if (str == null || str.Length <= 0)
                {
                    str = GetDocumentProperty(workBook, Localization.Messages.kX());
                   Pelbedex.TM1.AddIn.Debug(Localization.Messages.kx(), (object) str);
                }

                if (str != null && str.Length > 0)
                {
                    // The part after the last backslash becomes the name, so "C:\Reports\Q1.xlsx"
                    // gives "Q1.xlsx". With no backslash, LastIndexOf returns -1 and the whole
                    // string is kept.
                    bookInfo.b(str.Substring(str.LastIndexOf('\\') + 1));

                    bookInfo.C(str);
                }
               
            }
            else if (workBook.Path != null && workBook.Path.Length > 0)
            {
                bookInfo.f(Localization.Messages.kY());
            }
            else
            {
               bookInfo.f(Localization.Messages.ky());
            }
           Pelbedex.TM1.AddIn.Debug(Localization.Messages.kZ(), bookInfo.b(), bookInfo.C(), bookInfo.J());
		}

		/// <summary>
		/// Initializes the book registration information - at Workbook level.
		/// </summary>
		private static WorkbookInfo CreateWorkbookInfo(Workbook liWorkBook)
		{
		   Pelbedex.TM1.AddIn.Debug(Localization.Messages.kz(), liWorkBook.Name);

			WorkbookInfo riBookInfo = new WorkbookInfo();
			// Two separate GUIDs are generated, so the values passed to a and A differ.
			riBookInfo.a(Guid.NewGuid().ToString().ToUpper());
			riBookInfo.A(Guid.NewGuid().ToString().ToUpper());
			// Name and URL-encoded full name are each stored twice, and DetectBookType may then
			// replace the b and C values.
			riBookInfo.B(liWorkBook.Name);
			riBookInfo.b(liWorkBook.Name);
			riBookInfo.C(liWorkBook.FullNameURLEncoded);
			riBookInfo.c(liWorkBook.FullNameURLEncoded);
			riBookInfo.b(false);
			DetectBookType(liWorkBook, riBookInfo);

			riBookInfo.A(DateTime.Now);
			riBookInfo.a(DateTime.Now);
			riBookInfo.d(Environment.GetEnvironmentVariable(AddInConstants.e));
			riBookInfo.E(Environment.GetEnvironmentVariable(AddInConstants.d));
			// A(1) stays when Excel calculates automatically and is replaced by A(3) under manual
			// calculation. The mode is read from the Excel application, not the workbook.
			riBookInfo.A(1);
			XlCalculation riCalcMode = ((Application) ExcelDnaUtil.Application).Calculation;

			if (riCalcMode.Equals(XlCalculation.xlCalculationManual))
			{
				riBookInfo.A(3);
			}

			// The b(0) here is later replaced by AddWorkbook with the CountReportSheets result.
			riBookInfo.B(liWorkBook.Sheets.Count);
			riBookInfo.b(0);

            try
            {
                // c() still holds FullNameURLEncoded; FullName is the fallback when that is null
                // or empty.
                String riFilePath = riBookInfo.c();

			    if (string.IsNullOrEmpty(riFilePath))
			    {
				    riFilePath = liWorkBook.FullName;
			    }

                // Percent escapes are decoded and the result overwrites C, including any value
                // DetectBookType set. "C:/Data/My%20Book.xlsx" becomes "C:/Data/My Book.xlsx",
                // which Uri parses as a file URI with local path "C:\Data\My Book.xlsx".
                String riDecodedFilePath = riFilePath != null ? Uri.UnescapeDataString(riFilePath) : string.Empty;
                riBookInfo.C(riDecodedFilePath);

                Uri riFileUri;

                if (Uri.TryCreate(riDecodedFilePath, UriKind.Absolute, out riFileUri) && riFileUri.IsFile)
                {
                    riDecodedFilePath = riFileUri.LocalPath;
                }

                // A path with no file on disk, such as an unsaved book, leaves the size at 1.
                long riFileSize = 1;

                if (System.IO.File.Exists(riDecodedFilePath))
                {
                    riFileSize = new System.IO.FileInfo(riDecodedFilePath).Length;
                }
                else
                {
                    Pelbedex.TM1.AddIn.Debug(String.Format(Localization.Messages.LA(), riDecodedFilePath));
                }

                // Files of 2 GB or more are capped at int.MaxValue rather than overflowing the int
                // cast.
                riBookInfo.a(riFileSize > int.MaxValue ? int.MaxValue : (int) riFileSize);
            }
            catch (System.Exception liEX)
            {
               Pelbedex.TM1.AddIn.Error(liEX, String.Format(Localization.Messages.La(), liEX.Message));
                // Any failure while decoding the path or reading the file also records a size of
                // 1.
                riBookInfo.a(Convert.ToInt32(1));
            }

			riBookInfo.A(liWorkBook.HasPassword);
			riBookInfo.a(liWorkBook.HasVBProject);

			// The as cast gives null when LinkSources returns no array, so that case and an empty
			// array both skip B(true).
			System.Array riLinks = liWorkBook.LinkSources(XlLink.xlExcelLinks) as System.Array;

			if (riLinks != null && riLinks.Length > 0)
			{
			   Pelbedex.TM1.AddIn.Debug(Localization.Messages.LB(), riLinks.Length, riBookInfo.B());
				riBookInfo.B(true);
			}
			else
			{
			   Pelbedex.TM1.AddIn.Debug(Localization.Messages.Lb(), riBookInfo.B());
			}

			// C stays false unless AddInContext.B().c() is set and the workbook has the defined
			// name from Localization.Messages.bm(). Names.Item throws for an unknown name, and
			// that exception is only logged.
			riBookInfo.C(false);

            if (AddInContext.B().c())
            {
                try
                {
                   Pelbedex.TM1.AddIn.Debug(Localization.Messages.LC(), liWorkBook.Names.Item(Localization.Messages.bm()).Value);
                    riBookInfo.C(true);
                }
                catch (System.Exception exe)
                {
                   Pelbedex.TM1.AddIn.Debug(Localization.Messages.Lc(), exe.Message);
                }
            }
           Pelbedex.TM1.AddIn.Debug(Localization.Messages.LD(), liWorkBook.Name);
			return riBookInfo;
		}

		/// <summary>
		/// Initializes the book registration information - at worksheet level.
		/// </summary>
		private static SheetInfo AnalyseSheet(WorkbookInfo bookinfo, Worksheet ws)
		{
			// Both short overloads pass null as the existing record, so they always create a new
			// SheetInfo. This one passes false for synch.
			return AnalyseSheet(bookinfo, null, ws, false);
		}
		/// <summary>
		/// Initializes the book registration information - at worksheet level.
		/// </summary>
		private static SheetInfo AnalyseSheet(WorkbookInfo bookinfo, Worksheet ws, bool synch)
		{
			return AnalyseSheet(bookinfo, null, ws, synch);
		}

		/// <summary>
		/// Analysis of a worksheet for reporting purposes - synchronised or not.
		/// </summary>
		private static SheetInfo AnalyseSheet(WorkbookInfo bookinfo, SheetInfo existing, Worksheet ws, Boolean synch)
		{
		   Pelbedex.TM1.AddIn.Debug(Localization.Messages.Ld(), ws.Name, bookinfo.B());

			// Recorded before existing is replaced, because the reset of A and a below must happen
			// only for a fresh record, not on a re-analysis from RecordSheetChange.
			Boolean riIsNew = existing == null;
			if (existing == null)
			{
				existing = new SheetInfo();
			}

			existing.A(ws.Name);
			existing.C(ws.Name);

			SheetReader riHelper = new SheetReader(ws);

			existing.a(riHelper.d());
			existing.B(riHelper.a());
			existing.b(riHelper.D());

			if (!string.IsNullOrEmpty(existing.b()))
			{
				bookinfo.e(existing.b());
			}
           Pelbedex.TM1.AddIn.Debug(Localization.Messages.LE(), existing.b());
			// Sheets whose b() equals AddInConstants.bxf add nothing to the book's i() list.
			if (!existing.b().Equals(AddInConstants.bxf))
			{
				// The entry is b() plus Localization.Messages.ff() plus B(), or plus
				// AddInConstants.F when B() is empty.
				String riURI = existing.b() + Localization.Messages.ff();

				if (string.IsNullOrEmpty(existing.B()))
				{
					riURI += AddInConstants.F;
				}
				else
				{
					riURI += existing.B();
				}

				// Entries are joined with Localization.Messages.He(). The check is a substring
				// test, so an entry already present, even inside a longer one, is not added again.
				// With i() holding X and a new entry Y, the result is X, He, Y; a later sheet
				// producing Y leaves it unchanged.
				if (string.IsNullOrEmpty(bookinfo.i())) {
					bookinfo.F(riURI);
				}
				else if (!bookinfo.i().Contains(riURI))
				{
					bookinfo.F(bookinfo.i() + Localization.Messages.He() + riURI);
				}
               Pelbedex.TM1.AddIn.Debug(Localization.Messages.Le(), bookinfo.i());
			}

			existing.c(riHelper.A());
			// Zero is passed to A and a only for a new record, so a re-analysis keeps the values
			// the Record* methods built up.
			if (riIsNew)
			{
				existing.A(0);
				existing.a(0);
			}

			String riTestString = Localization.Messages.y();

			// When the active sheet is a chart or none is active, the cast gives null and the
			// Localization.Messages.y() default is compared instead.
			Worksheet riActiveSheet = ws.Application.ActiveSheet as Worksheet;

			if (riActiveSheet != null)
			{
				riTestString = riActiveSheet.Name;
			}
			// Only the currently active sheet gets the user and time stamp. During AddWorkbook
			// (synch true) it also gets A(1) in place of the 0 set just above.
			if (riTestString.Equals(existing.A()))
			{
				existing.D(Environment.GetEnvironmentVariable(AddInConstants.d));
				existing.A(DateTime.Now);

				if (synch)
				{
					existing.A(1);
				}
			}

			existing.B(riHelper.C());
			existing.b(riHelper.b());
			existing.C(riHelper.c());
			existing.c(riHelper.B());

			riHelper = null;

           Pelbedex.TM1.AddIn.Debug(Localization.Messages.LF(), ws.Name, bookinfo.B());
			return existing;
		}
		#endregion

		#region public methods - domain specific.

		/// <summary>
		/// Updates the book registration based on a worksheet's update.
		/// </summary>
		///<remarks>This method is triggered either manually or through the workbook / worksheet change / open / update methods.</remarks>
		public static void RecordSheetChange(Worksheet ws)
		{
           Pelbedex.TM1.AddIn.Debug(Localization.Messages.Lf(), ws.Name);
			// A sheet of an unregistered book, or one added after registration, has no matching
			// SheetInfo and changes nothing.
			WorkbookInfo ri = FindWorkbookInfo((ws.Parent as Workbook).Name);

			if (ri != null)
			{
				foreach (SheetInfo rj in ri.M())
				{
					if (rj.A().Equals(ws.Name))
					{
						// The record is re-analysed in place with synch false, so earlier values
						// survive. The stamp is then applied even if the sheet is not active, and
						// F() plus one goes to A, so F() of 2 gives A(3).
						AnalyseSheet(ri, rj, ws, false);

						rj.D(Environment.GetEnvironmentVariable(AddInConstants.d));
						rj.A(DateTime.Now);
						rj.A(rj.F() + 1);
					}
				}
			}
		}

		/// <summary>
		/// Updates a worksheet's alanysis based on a change made
		/// </summary>
		/// <remarks>Only the first activation of a worksheet is recorded.</remarks>
		public static void RecordSheetActivated(Worksheet ws)
		{
           Pelbedex.TM1.AddIn.Debug(Localization.Messages.LG(), ws.Name);
			WorkbookInfo ri = FindWorkbookInfo((ws.Parent as Workbook).Name);

			if (ri != null)
			{
				foreach (SheetInfo rj in ri.M())
				{
					// Runs only while f() is 0, so the first activation passes 1 to a.
					if (rj.A().Equals(ws.Name) && rj.f() == 0)
					{
                        rj.d(Environment.GetEnvironmentVariable(AddInConstants.d));
                        rj.a(DateTime.Now);
                        rj.a(rj.f() + 1);
                        Pelbedex.TM1.AddIn.Debug(Localization.Messages.Lg(), ws.Name, rj.f());
                    }
				}
			}
		}

		/// <summary>
		/// Registration of a Workbook based on a trigger event e.g. the Workbook Open / New Workbook.
		/// </summary>
		/// <remarks>The workbook is registered together with the analysis of each of its worksheets.</remarks>
		public static void AddWorkbook(Workbook wb)
		{
		   Pelbedex.TM1.AddIn.Debug(Localization.Messages.LH(), wb.Name);

			// Created lazily with the default case-sensitive string comparer, so every lookup must
			// use the exact workbook name.
			if (registeredBooks == null)
			{
				registeredBooks = new Dictionary<String, WorkbookInfo>();
			}

			// An already registered name is skipped entirely, so re-adding a book with the same
			// name does not refresh its record unless RemoveWorkbook runs first.
			if
			(
				!registeredBooks.ContainsKey(wb.Name)
			)
			{
				WorkbookInfo ri = CreateWorkbookInfo(wb);

				// When AddInContext.B().E() is set, the first sheet is recalculated before
				// analysis. The as cast and ?. skip this when sheet 1 is not a worksheet.
				if (AddInContext.B().E())
				{
					(wb.Sheets.get__Default(1) as Worksheet)?.Calculate();
				}

				SheetInfo rj = null;

				foreach (Worksheet rk in wb.Worksheets)
				{
					// The list is created only when the first worksheet arrives, and
					// CountReportSheets returns 0 for a null list.
					if (ri.M() == null)
					{
						ri.A(new List<SheetInfo>());
					}

					rj = AnalyseSheet(ri, rk, true);
					ri.M().Add(rj);
				}

				ri.b(CountReportSheets(ri));

				// b(true) follows when h() is positive or l() is true.
				if (ri.h() > 0 || ri.l())
				{
				    Pelbedex.TM1.AddIn.Debug(Localization.Messages.Lh(), ri.h(), ri.l());
					ri.b(true);
				}

				// Stored before WorkbookTracker.A is called, so the record is already findable by
				// then.
				registeredBooks.Add(ri.B(), ri);

			   Pelbedex.TM1.AddIn.Debug(Localization.Messages.LI(), wb.Name, ri.L());
				WorkbookTracker.A(wb);
			}
		}

		/// <summary>
		/// Registration of a Workbook by its Workbook instance.
		/// </summary>
		public static WorkbookInfo GetWorkbookInfo(Workbook liWorkbook)
		{
			return FindWorkbookInfo(liWorkbook.Name);
		}
		/// <summary>
		/// Accesses an existing Workbook registration based on the Workbook.Name
		/// </summary>
		public static WorkbookInfo FindWorkbookInfo(String liWorkbookName)
		{
           Pelbedex.TM1.AddIn.Debug(Localization.Messages.Li(), liWorkbookName);
			// Returns null when nothing has been registered yet or the name is not a key.
			if (registeredBooks != null && registeredBooks.ContainsKey(liWorkbookName))
			{
				Pelbedex.TM1.AddIn.Debug(Localization.Messages.LJ(), liWorkbookName);
				return registeredBooks[liWorkbookName];
            }

			return null;
		}

		public static void CloseWorkbook(String liWorkbookName)
		{
           Pelbedex.TM1.AddIn.Debug(Localization.Messages.Lj());
			// Only WorkbookTracker is notified; the registration stays until RemoveWorkbook is
			// called.
			WorkbookTracker.B(liWorkbookName);
		}

		/// <summary>
		/// Updates the Workbook registration.
		/// </summary>
		public static void MarkWorkbookAccessed(Workbook liWorkbook)
		{
			MarkAccessedByName(liWorkbook.Name);
		}
		/// <summary>
		/// Updates the Workbook registration.
		/// </summary>
		public static void MarkAccessedByName(String liWorkbookName)
		{
		   Pelbedex.TM1.AddIn.Debug(Localization.Messages.LK(), liWorkbookName);
			WorkbookInfo ri = FindWorkbookInfo(liWorkbookName);

			if (ri!= null) {
				// Only the access time changes; sheet records are untouched.
				ri.B(DateTime.Now);
                Pelbedex.TM1.AddIn.Debug(Localization.Messages.Lk(), liWorkbookName);
				WorkbookTracker.b(liWorkbookName);
            }
			else
			{
			   // An unregistered name is logged as an error and otherwise ignored.
			   Pelbedex.TM1.AddIn.Error(Localization.Messages.LL(), liWorkbookName);
			}
		}

		/// <summary>
		/// Removes a Workbook registration
		/// </summary>
		public static void RemoveWorkbook(String wbName)
		{
            Pelbedex.TM1.AddIn.Debug(Localization.Messages.Ll(), wbName);

            // Removing a name never added, or calling before any AddWorkbook, does nothing.
            if (registeredBooks != null)
            {
                if (registeredBooks.ContainsKey(wbName))
                {
                    registeredBooks.Remove(wbName);
                    Pelbedex.TM1.AddIn.Debug(Localization.Messages.LM(), wbName);
                }
            }
		}

		#endregion
	}
}
