/*
 * Reports workbook opening, activation and closing to a usage-monitoring server, and inspects
 * worksheets to classify them. Every report goes through LogWorkbook, which may first download
 * lookup lists that ParseServerList turns into a caption-to-address map; RequestState then asks
 * the chosen server for its logging state. OnStateDownloaded uses that state to decide whether to
 * upload the workbook's TransferRecord and in which format, and OnLogUploaded then removes or
 * resets the record. The static addresses and the serverUrls map are shared by every workbook and
 * call. SheetInspector scans one sheet's formulas for its type, planning server, model and
 * logged-in user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace Addin
{
    /// <summary>
    /// All members are static, so one set of addresses and one caption-to-address map serve every
    /// open workbook for the life of the process.
    /// </summary>
    internal static class WorkbookLogger
    {
        /// <summary>
        /// serverUrl is the address the next state request and upload use; RequestState resets it
        /// to defaultServerUrl on every call and may then replace it from serverUrls. urlSuffix is
        /// set by LoadSettings and goes into every address that ParseServerList builds.
        /// </summary>
        private static string serverUrl, defaultServerUrl, urlSuffix;

        /// <summary>
        /// LoadSettings runs here once, before the class is first used; RefreshSettings runs it
        /// again on demand.
        /// </summary>
        static WorkbookLogger()
        {
            serverUrls = new Dictionary<string, string>();
            LoadSettings();
        }

        /// <summary>
        /// Maps a server caption, as read from a lookup response, to a full address. Entries are
        /// only added or overwritten, never removed, so a caption learned once is reused by later
        /// reports.
        /// </summary>
        private static Dictionary<string, string> serverUrls;

        private static int ParseCode(string text)
        {
            try
            {
                if (!string.IsNullOrEmpty(text))
                    return Convert.ToInt16(text.Split(',')[0].Split(':')[1]);
            }
            catch (Exception ex)
            {
                Pelbedex.TM1.AddIn.Warn(ex, Localization.Messages.NN(), text);
            }
            return 0;
        }

        /// <summary>
        /// Completion handler for the upload started in OnStateDownloaded. e.UserState is the
        /// Session built in RequestState: Account holds the action, Token the workbook name and
        /// Region the server address.
        /// </summary>
        private static void OnLogUploaded(object sender,
            System.Net.UploadStringCompletedEventArgs e)
        {
            try
            {
                Pelbedex.TM1.AddIn.Trace(Localization.Messages.Nn());
                if (!e.Cancelled &&
                    e.Error == null)
                {
                    Session session = (Session)e.UserState;
                    Pelbedex.TM1.AddIn.Debug(Localization.Messages.NO(),
                        GetActionName(session.Account()),
                        session.Token(),
                        session.Region());
                    // A closing report, which is PulseToggle.On and comes only from LogClosure,
                    // ends the workbook's tracking, so its record is removed from
                    // WorkbookRegistry.
                    if (session.Account()
                        .Equals(Labels.PulseToggle.On))
                    {
                        Pelbedex.TM1.AddIn.Debug(Localization.Messages.No(),
                            session.Token());
                        WorkbookRegistry.RemoveWorkbookInfo(session.Token());
                    }
                    else
                    {
                        // For opening and activation reports the record stays, and each sheet's
                        // Status and ChangeCount are zeroed so the next report counts only what
                        // happened after this one. Status is the value both log builders send as
                        // the sheet's activation count.
                        TransferRecord record =
                            WorkbookRegistry.FindWorkbookInfo(session.Token());
                        if (record != null && record.Items() != null &&
                            record.Items()
                                .Any())
                            foreach (SheetInfo sheet in record.Items())
                            {
                                sheet.Status(
                                    0);
                                sheet.ChangeCount(
                                    0);
                            }
                    }
                }
                else
                {
                    // Cancelled or failed uploads leave the record and its counters untouched, so
                    // a later successful report still includes them. UserState is read with as
                    // here, so a missing session only drops the token and address from the
                    // warning.
                    Session session =
                        e.UserState as
                            Session;
                    if (e.Error !=
                        null)
                        Pelbedex.TM1.AddIn.Warn(e.Error, Localization.Messages.NP(),
                            session?.Token(), session?.Region());
                    else
                        Pelbedex.TM1.AddIn.Warn(Localization.Messages.Np(),
                            session?.Token(), session?.Region());
                }
            }
            catch (Exception ex)
            {
                // Exceptions never leave the handler; they are only logged.
                Pelbedex.TM1.AddIn.Error(ex, Localization.Messages.NQ());
            }
        }


        /// <summary>
        /// Handles the logging state returned for RequestState's download and decides whether to
        /// upload. ClientLogState below 2 sends nothing, exactly 2 sends only when the record
        /// IsFlagged, and above 2 sends any record. For example, state 2 with an unflagged record
        /// returns without a request, while state 3 with the same record uploads it.
        /// </summary>
        private static void OnStateDownloaded(object sender,
            System.Net.DownloadStringCompletedEventArgs e)
        {
            try
            {
                if (!e.Cancelled &&
                    e.Error == null)
                {
                    var state =
                        Newtonsoft.Json.
                            JsonConvert.
                            DeserializeObject
                                <Pelbedex.TM1.Pulse.Utilities.
                                    PulseState>(e.Result);
                    // A body that deserializes to null gives no state to act on, so nothing is
                    // uploaded.
                    if (state == null)
                    {
                        Pelbedex.TM1.AddIn.Warn(Localization.Messages.Nq(),
                            (e.UserState as Session)?.Region());
                        return;
                    }
                    var logState =
                        state
                            .ClientLogState;
                    if (logState >= 2)
                    {
                        var session =
                            (Session)
                                e.
                                    UserState;
                        TransferRecord record =
                            WorkbookRegistry.FindWorkbookInfo(
                                session.Token());
                        // The record can already be gone, for instance after an earlier closing
                        // upload removed it; then only a debug line is written.
                        if (record != null)
                        {
                            if (!record.IsFlagged() &&
                                logState == 2)
                                return;

                            using (var client = new System.Net.WebClient())
                            {
                                string body;
                                string endpoint;
                                // LoggingApiVersion 0 selects the delimited text body posted to
                                // Labels.Text40; any other value selects the JSON body posted to
                                // Labels.Text41. Both builders take the same record and action.
                                if (state
                                    .
                                    LoggingApiVersion ==
                                    0)
                                {
                                    body =
                                        BuildTextLog(record,
                                            session.Account());
                                    endpoint = Labels.Text40;
                                }
                                else
                                {
                                    body =
                                        BuildJsonLog(record,
                                            session.Account());
                                    endpoint = Labels.Text41;
                                }
                                // The session travels as the user token so OnLogUploaded knows
                                // which record to drop or reset. The upload goes to the static
                                // serverUrl plus the chosen endpoint, with
                                // Localization.Messages.NR() as the HTTP method.
                                client.
                                    UploadStringCompleted +=
                                    OnLogUploaded;
                                client.UploadStringAsync(
                                    new System.Uri(
                                        session.Region() +
                                        endpoint), Localization.Messages.NR(), body, session);
                            }
                        }
                        else
                        {
                            Pelbedex.TM1.AddIn.Debug(Localization.Messages.Nr(),
                                session.Token());
                        }
                    }
                    else
                    {
                        Pelbedex.TM1.AddIn.Debug(Localization.Messages.NS(),
                            logState,
                            (e.UserState as Session)?.Token());
                    }
                }
                else
                {
                    // A failed or cancelled state request sends no log, and the record keeps its
                    // counters for the next event.
                    Session session =
                        e.UserState as
                            Session;
                    if (e.Error !=
                        null)
                        Pelbedex.TM1.AddIn.Warn(e.Error, Localization.Messages.Ns(),
                            session?.Token(),
                            session?.Region());
                    else
                        Pelbedex.TM1.AddIn.Warn(Localization.Messages.NT(),
                            session?.Token(), session?.Region());
                }
            }
            catch (Exception ex)
            {
                Pelbedex.TM1.AddIn.Error(ex, Localization.Messages.Nt());
            }
        }

        /// <summary>
        /// Reads one quoted value from a lookup entry by plain text search rather than a JSON
        /// parser. It finds the key wrapped on both sides in Localization.Messages.bZ(), skips the
        /// wrapped key plus two more characters, then keeps everything up to the next double quote.
        /// For example, a wrapped key of length 6 found at index 10 puts the value's start at 10 +
        /// 6 + 2 = 18. A value with no closing double quote throws, which ParseServerList catches.
        /// </summary>
        private static string ExtractValue(string key, string text)
        {
            string value =
                text.Substring(
                    text.IndexOf(Localization.Messages.bZ() + key + Localization.Messages.bZ()) +
                    (Localization.Messages.bZ() + key + Localization.Messages.bZ()).Length + 2);
            value =
                value.Substring(0,
                    value.IndexOf('\x22'));
            return value;
        }

        /// <summary>
        /// Turns one lookup response into serverUrls entries. It keeps the text after the first
        /// Localization.Messages.NU() match, drops the last two characters, splits the rest on Nv()
        /// and, for each entry, maps the value under key Bl() to an address built from the value
        /// under key Nw().
        /// </summary>
        private static void ParseServerList(string response)
        {
            try
            {
                string list = response.Substring(response.IndexOf(Localization.Messages.NU()) + 1);
                list = list.Substring(0, list.Length - 2);
                // AddInConfig.Instance().LogServerLookupHttps picks which of two scheme prefixes every address from this
                // response gets.
                string scheme = AddInConfig.Instance().LogServerLookupHttps ? Localization.Messages.NV() : Localization.Messages.Nu();
                foreach (string entry in list.Split(new[] { Localization.Messages.Nv() }, StringSplitOptions.None))
                {
                    string suffix = urlSuffix == null ? Localization.Messages.Z() : Localization.Messages.DJ() + urlSuffix;
                    // Indexer assignment means a caption seen again, in this or another response,
                    // overwrites the earlier address instead of throwing.
                    serverUrls[ExtractValue(Localization.Messages.Bl(), entry)] = scheme + Localization.Messages.NW() + ExtractValue(Localization.Messages.Nw(), entry) + suffix;
                }
            }
            catch (Exception ex)
            {
                // A malformed response stops at the failing entry, and the entries added before it
                // stay in serverUrls.
                Pelbedex.TM1.AddIn.Warn(ex, Localization.Messages.NX());
            }
        }

        /// <summary>
        /// Picks the server for a workbook and asks it for its logging state; the reply goes to
        /// OnStateDownloaded. serverUrl is reset to defaultServerUrl first, so one workbook's
        /// mapped address does not carry over to the next.
        /// </summary>
        private static void RequestState(string workbookName, Labels.PulseToggle action)
        {
            serverUrl = defaultServerUrl;

            // A mapped address is used only when AddInConfig.Instance().LogServerLookup is true and
            // AddInConfig.Instance().LogServerLookupKey is non-empty, and only when the workbook's record has a Caption
            // already present in serverUrls; otherwise the default address stays.
            if (AddInConfig.Instance()
                .LogServerLookup &&
                !string.IsNullOrEmpty(
                    AddInConfig.Instance()
                        .LogServerLookupKey))
            {
                TransferRecord record =
                    WorkbookRegistry.FindWorkbookInfo(workbookName);
                if (record !=
                    null &&
                    !string.IsNullOrEmpty(
                        record
                            .Caption()) &&
                    serverUrls
                        .ContainsKey(
                            record.Caption()))
                {
                    serverUrl =
                        serverUrls[record.Caption()];
                }
                else
                {
                    Pelbedex.TM1.AddIn.Debug(Localization.Messages.Nx(),
                        workbookName);
                }
            }


            Pelbedex.TM1.AddIn.Debug(Localization.Messages.NY(), serverUrl,
                workbookName,
                GetActionName(action));

            // The Session holds the action, the workbook name and the chosen address. It rides
            // along as the user token so the callbacks can find the record and name the address in
            // warnings. The state request goes to serverUrl plus Labels.Text39.
            using (var client = new System.Net.WebClient())
            {
                var session =
                    new Session();
                session.Account(
                    action);
                session.Token(
                    workbookName);
                session.Region(
                    serverUrl);
                client.DownloadStringCompleted +=
                    OnStateDownloaded;
                client.DownloadStringAsync(
                    new System.
                        Uri(
                        serverUrl +
                        Labels.Text39), session);
            }
        }

        /// <summary>
        /// Common path for opening, activation and closing. When AddInConfig.Instance().LogServerLookup is false or
        /// LogServerLookupKey is empty, it goes straight to RequestState with the default address. Otherwise it
        /// needs the workbook's TransferRecord, and a workbook with no record is not reported at
        /// all.
        /// </summary>
        private static void LogWorkbook(string workbookName, Labels.PulseToggle action)
        {
            if (AddInConfig.Instance()
                .LogServerLookup &&
                !string.IsNullOrEmpty(
                    AddInConfig.Instance()
                        .LogServerLookupKey))
            {
                Pelbedex.TM1.AddIn.Debug(Localization.Messages.Ny(),
                    workbookName);
                TransferRecord record =
                    WorkbookRegistry.FindWorkbookInfo(workbookName);

                if (record == null)
                {
                    Pelbedex.TM1.AddIn.Debug(Localization.Messages.NZ(),
                        workbookName);
                    return;
                }

                Pelbedex.TM1.AddIn.Debug(Localization.Messages.Nz(), workbookName,
                    record.Caption());
                // If the record's Caption is already mapped, the lookup lists are not fetched
                // again. Otherwise every URL in AddInConfig.Instance().LogServerLookupUrls is downloaded so
                // ParseServerList can fill serverUrls before the state request is made.
                if (!string.IsNullOrEmpty(record
                        .Caption()) &&
                    serverUrls
                        .ContainsKey(
                            record.Caption()))
                {
                    RequestState(workbookName, action);
                }
                else
                {
                    // ServicePointManager.SecurityProtocol is process-wide, so this assignment
                    // limits every later request in the add-in to TLS 1.2 alone.
                    System.Net.ServicePointManager
                        .SecurityProtocol =
                        System.Net.
                            SecurityProtocolType.Tls12;
                    // Shared by all the callbacks below through the closure. Each successful
                    // callback compares it with the number of lookup URLs and then increments it,
                    // so RequestState runs from the callback that finds them equal; with three
                    // URLs the third successful response triggers it.
                    int completedCount = 1;
                    foreach (var url in
                        AddInConfig.Instance()
                            .LogServerLookupUrls)
                    {
                        Pelbedex.TM1.AddIn.Trace(Localization.Messages.nA(),
                            url);

                        try
                        {
                            using (var client =
                                new System.Net.WebClient())
                            {
                                // An error result is logged and skips both the parsing and the
                                // count.
                                client.DownloadStringCompleted +=
                                    delegate(
                                        object sender,
                                        System.Net.DownloadStringCompletedEventArgs
                                            args)
                                    {
                                        if (args.
                                                Error !=
                                            null)
                                        {
                                            Pelbedex.TM1.AddIn.Warn(args.Error,
                                                Localization.Messages.nB(),
                                                url);
                                            return;
                                        }

                                        Pelbedex.TM1.AddIn.Trace(Localization.Messages.ajs(),
                                            url,
                                            args.
                                                Result);
                                        // Every response adds to the same serverUrls map, so the
                                        // state request that follows sees captions from all lists
                                        // parsed so far.
                                        ParseServerList(
                                            args
                                                .
                                                Result);
                                        Pelbedex.TM1.AddIn.Debug(Localization.Messages.ajT(),
                                            serverUrls
                                                .Count);
                                        int serverCount = AddInConfig.Instance().LogServerLookupUrls.Count;
                                        if (serverCount.Equals(completedCount))
                                            RequestState(workbookName, action);
                                        completedCount++;
                                    };

                                Pelbedex.TM1.AddIn.Debug(Localization.Messages.na(),
                                    url);
                                // Only exceptions thrown while starting the download reach the
                                // catch below; failures of the request itself arrive in the
                                // handler's args.Error.
                                client.DownloadStringAsync(new System.Uri(
                                    url));
                            }
                        }
                        catch (Exception ex)
                        {
                            Pelbedex.TM1.AddIn.Warn(ex, Localization.Messages.nB(),
                                url);
                        }
                    }
                }
            }
            else
            {
                Pelbedex.TM1.AddIn.Debug(Localization.Messages.nb(),
                    workbookName);
                RequestState(workbookName, action);
            }
        }

        /// <summary>
        /// PulseToggle.On, used only for closing, gets nc(); every other value, as sent for opening
        /// and activation, gets nC(). The same text goes into the log's action field and into its
        /// type.
        /// </summary>
        private static string GetActionName(Labels.PulseToggle action)
        {
            if (action !=
                Labels.PulseToggle.On)
                return Localization.Messages.nC();
            return Localization.Messages.nc();
        }

        /// <summary>
        /// Builds the delimited text report used when LoggingApiVersion is 0. Two header lines
        /// carry bM() plus Alias and nD() plus Region. The workbook fields follow in a fixed order
        /// separated by kO(), then one line per sheet. The order is fixed and mirrors
        /// BuildJsonLog's fields, so adding or moving one field shifts every later one.
        /// </summary>
        private static string BuildTextLog(
            TransferRecord record,
            Labels.PulseToggle action)
        {
            string log =
                Localization.Messages.bM() + record.Alias() + Environment.NewLine;
            log +=
                Localization.Messages.nD() + record.Region() + Environment.NewLine;
            log += record.Created()
                .ToString(
                    Labels.Text05) +
                  Localization.Messages.kO();
            log += record.Label() + Localization.Messages.kO();
            log += record.Description() + Localization.Messages.kO();
            // Width 3 selects nd() and any other value nE(); BuildJsonLog makes the same choice
            // between ng() and nG() for CalculationMode.
            if (record.Width() == 3)
                log += Localization.Messages.nd();
            else
                log += Localization.Messages.nE();
            log += Localization.Messages.ne();
            log += GetActionName(action) + Localization.Messages.kO();
            log += record.Region() + Localization.Messages.kO();
            // OffsetX, OffsetY and Height are the values BuildJsonLog sends as SheetCount,
            // TM1SheetCount and FileSize.
            log += record.OffsetX()
                .ToString() + Localization.Messages.kO();
            log += record.OffsetY()
                .ToString() + Localization.Messages.kO();
            log += record.Height()
                .ToString() + Localization.Messages.kO();
            log += record.Updated()
                .ToString(
                    Labels.Text05) +
                  Localization.Messages.kO();
            log += record.Caption() + Localization.Messages.kO();
            log += record.Source() + Localization.Messages.kO();
            log += record.Region() + Localization.Messages.kO();
            log += record.Created()
                      .ToString(
                          Labels.Text05) +
                  Localization.Messages.kO();

            // This writes to the record as a side effect. A closing report stamps Expires with the
            // current time and any other report with a time one year back, and the next line sends
            // that value as the closing date. BuildJsonLog computes the same dates without
            // touching Expires.
            if (action.Equals(Labels.PulseToggle.On))
            {
                record.Expires(DateTime.Now);
            }
            else
            {
                record.Expires(
                    DateTime.Now.AddYears(-1));
            }

            log += record.Expires()
                .ToString(
                    Labels.Text05) +
                  Localization.Messages.kO();
            log += record.PostalCode() + Localization.Messages.kO();
            log += record.Source() + Localization.Messages.kO();
            // The type field joins dY(), the action name, nF() and the record's Format, matching
            // Type in the JSON body.
            log += Localization.Messages.dY() + GetActionName(action) +
                  Localization.Messages.nF() +
                  record.Format() + Localization.Messages.kO();
            log += record.Name() + Localization.Messages.kO();
            // The constants 1 and 0 and the closing Labels.Text01 carry the values BuildJsonLog
            // sends as VersionID, NotUseHashCode and ExtendVersion.
            log +=
                1.ToString() + Localization.Messages.kO();
            log += Localization.Messages.kO();
            log += record.IsActive()
                .ToString() + Localization.Messages.kO();
            log += record.IsLoaded()
                .ToString() + Localization.Messages.kO();
            log +=
                0.ToString() + Localization.Messages.kO();
            log += record.IsSaved()
                .ToString() + Localization.Messages.kO();
            log += record.IsFlagged()
                .ToString() + Localization.Messages.kO();
            log += Labels.Text01;
            // Each sheet starts a new line prefixed with nf(), and its last field, FormulaCount,
            // has no trailing separator. Status is the count that OnLogUploaded zeroes after a
            // successful opening or activation upload.
            foreach (SheetInfo sheet in record.Items())
            {
                log +=
                    Environment
                        .NewLine +
                    Localization.Messages.nf();
                log += sheet.CubeName() + Localization.Messages.kO();
                log += sheet.Owner() + Localization.Messages.kO();
                log += sheet.LastActivated()
                          .ToString(
                              Labels.Text05) +
                      Localization.Messages.kO();
                log += sheet.LastUser() + Localization.Messages.kO();
                log += sheet.LastRefreshed()
                          .ToString(
                              Labels.Text05) +
                      Localization.Messages.kO();
                log += sheet.RowCount()
                    .ToString() + Localization.Messages.kO();
                log += sheet.AddInContext()
                    .ToString() + Localization.Messages.kO();
                log += sheet.CellCount()
                    .ToString() + Localization.Messages.kO();
                log += sheet.ViewOwner() + Localization.Messages.kO();
                log += sheet.ElementKey() + Localization.Messages.kO();
                log += sheet.ElementFilter() + Localization.Messages.kO();
                log += sheet.Status()
                    .ToString() + Localization.Messages.kO();
                log += sheet.AddInConstants()
                    .ToString() + Localization.Messages.kO();
                log += sheet.ViewName() + Localization.Messages.kO();
                log += sheet.FormulaCount()
                    .ToString();
            }

            return log;
        }

        /// <summary>
        /// Builds the JSON report used when LoggingApiVersion is not 0. It holds the same values as
        /// BuildTextLog under the WorkbookLog field names and is serialized with Newtonsoft.Json.
        /// Fields it does not set, such as RefreshTime and PathType, go out with their default
        /// values.
        /// </summary>
        private static string BuildJsonLog(
            TransferRecord record,
            Labels.PulseToggle action)
        {
            // Source holds logins joined by '|' and becomes a list, empty when Source is null or
            // empty. A null PostalCode is sent as Z(). DateClosed is the current time for a
            // closing report and one year back otherwise, computed here without writing
            // record.Expires.
            var log =
                new Pelbedex.TM1.Pulse.Utilities.WorkbookLog()
                {
                    SessionID = Localization.Messages.bM() + record.Alias(),
                    Path = record.Region(),
                    DateOpened =
                    record.Created()
                        .ToString(
                            Labels.Text05),
                    ComputerName = record.Label(),
                    UserName = record.Description(),
                    CalculationMode =
                    record.Width() ==
                    3
                    ? Localization.Messages.ng()
                    : Localization.Messages.nG(),
                    Action = GetActionName(action),
                    SheetCount = record.OffsetX(),
                    TM1SheetCount =
                    record.OffsetY(),
                    DateModified =
                    record.Updated()
                        .ToString(
                            Labels.Text05),
                    TM1ServerName =
                    record.Caption(),
                    TM1Logins =
                    string.IsNullOrEmpty(
                        record
                            .Source())
                        ? new List
                                <string
                                >()
                        : new List
                            <string>(
                                record.Source()
                                    .Split(
                                        '|')),
                    DateClosed = !action.Equals(Labels.PulseToggle.On) ? DateTime.Now.AddYears(-1).ToString(Labels.Text05) : DateTime.Now.ToString(Labels.Text05),
                    OldPath =
                    record.PostalCode() == null
                        ? Localization.Messages.Z()
                        : record.PostalCode(),
                    Type = Localization.Messages.dY() + GetActionName(action) + Localization.Messages.nF() +
                           record.Format(),
                    ID = record.Name(),
                    HasPassword =
                    record.IsActive(),
                    HasVBAProject =
                    record.IsLoaded(),
                    HasExternalLinks
                        =
                        record.IsSaved()
                            ,
                    IsTM1 =
                    record.IsFlagged()
                        ,
                    VersionID = 1,
                    ExtendVersion
                        =
                        Labels.Text01,
                    NotUseHashCode =
                    0,
                    FileSize =
                    record.Height(),
                    Sheets =
                    new List
                        <Pelbedex.TM1.
                            Pulse.
                            Utilities.
                            WorksheetLog
                        >()
                };
            // Sheet values are copied one for one, but the getter names differ from the JSON
            // names: for example RowCount is sent as LastColumn and AddInContext as LastRow. This
            // mapping decides what the server receives.
            foreach (SheetInfo sheet in record.Items())
            {
                var sheetLog = new Pelbedex.TM1.Pulse.Utilities.WorksheetLog()
                          {
                              CubeName =
                              sheet.CubeName()
                                  ,
                              LastActivatedPerson
                                  =
                                  sheet.Owner()
                                      ,
                              LastActivatedTime
                                  =
                                  sheet.LastActivated()
                                      .ToString
                                  (
                                      Labels
                                          .Text05)
                                      ,
                              LastCalculatedPerson
                                  =
                                  sheet.LastUser()
                                      ,
                              LastCalculatedTime
                                  =
                                  sheet.LastRefreshed()
                                      .ToString
                                  (
                                      Labels
                                          .Text05)
                                      ,
                              LastColumn
                                  =
                                  sheet.RowCount()
                                      ,
                              LastRow
                                  =
                                  sheet.AddInContext()
                                      ,
                              NumberOfCells
                                  =
                                  sheet.CellCount()
                                      ,
                              ServerName
                                  =
                                  sheet.ViewOwner()
                                      ,
                              SheetName
                                  =
                                  sheet.ElementKey()
                                      ,
                              SheetType
                                  =
                                  sheet.ElementFilter()
                                      ,
                              TimesActivated
                                  =
                                  sheet.Status()
                                      ,
                              TimesCalculated
                                  =
                                  sheet.AddInConstants()
                                      ,
                              TM1UserName
                                  =
                                  sheet.ViewName()
                                      ,
                              PivotTableCount
                                  =
                                  sheet.FormulaCount()
                                      ,
                          };

                log.Sheets.Add(sheetLog);
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(log);
        }

        /// <summary>
        /// Reads the base address from AddInConfig.Instance().UrlInUse. An empty setting is warned about and
        /// returns early, which leaves serverUrl empty so WorkbookOpened and LogClosure skip
        /// reporting. defaultServerUrl and urlSuffix keep whatever they held before.
        /// </summary>
        private static void LoadSettings()
        {
            serverUrl = AddInConfig.Instance().UrlInUse;

            if (string.IsNullOrEmpty(serverUrl))
            {
                Pelbedex.TM1.AddIn.Warn(Localization.Messages.nH(), Labels.Text15);
                return;
            }

            // Surrounding whitespace is trimmed and the final character dropped when the address
            // ends with Cr(), before the result is stored as the default that endpoints are
            // appended to.
            serverUrl = serverUrl.Trim();
            if (serverUrl.EndsWith(Localization.Messages.Cr()))
                serverUrl =
                    serverUrl.Substring(0,
                        serverUrl.Length - 1);
            defaultServerUrl = serverUrl;

            string[] parts = serverUrl.Split(':');
            urlSuffix = parts.Length > 2 ? parts[2] : null;

            Pelbedex.TM1.AddIn.Debug(Localization.Messages.nh(), serverUrl);
            Pelbedex.TM1.AddIn.Debug(Localization.Messages.nI(), urlSuffix ?? Localization.Messages.ni());
        }

        /// <summary>
        /// Opening is reported with PulseToggle.Off, the same action as activation, and only when a
        /// base address is configured.
        /// </summary>
        public static void WorkbookOpened(Workbook workbook)
        {
            if (!string.IsNullOrEmpty(
                serverUrl))
                LogWorkbook(workbook.Name,
                    Labels.PulseToggle.Off);
            else
                Pelbedex.TM1.AddIn.Debug(Localization.Messages.nJ(), Labels.Text15, workbook.Name);
        }

        public static void WorkbookActivated(
            Workbook workbook)
        {
            LogActivation(workbook.Name);
        }

        /// <summary>
        /// Takes a workbook name rather than a Workbook; WorkbookActivated forwards here. As with
        /// opening, it is reported only when a base address is configured.
        /// </summary>
        public static void LogActivation(
            string workbookName)
        {
            Pelbedex.TM1.AddIn.Trace(Localization.Messages.nj(), workbookName);
            if (!string.IsNullOrEmpty(
                serverUrl))
                LogWorkbook(workbookName, Labels.PulseToggle.Off);
        }


        public static void WorkbookClosed(
            Workbook workbook)
        {
            LogClosure(workbook.Name);
        }

        /// <summary>
        /// Closing is the only path that sends PulseToggle.On, which makes OnLogUploaded remove the
        /// workbook's record after a successful upload.
        /// </summary>
        public static void LogClosure(
            string workbookName)
        {
            if (!string.IsNullOrEmpty(
                serverUrl))
                LogWorkbook(workbookName, Labels.PulseToggle.On);
            else
                Pelbedex.TM1.AddIn.Debug(Localization.Messages.nK(), Labels.Text15, workbookName);
        }

        /// <summary>
        /// Rereads the configured address. serverUrls is not cleared, so captions learned earlier
        /// keep their addresses.
        /// </summary>
        public static void RefreshSettings()
        {
            LoadSettings();
        }
    }

    /// <summary>
    /// Collects one worksheet's statistics at construction, and the getters only return what
    /// Inspect stored. Until Inspect sets them, serverName holds the Labels.Text12 sentinel tested
    /// for "no server", sheetType holds Labels.Text13 for an unclassified sheet, and the counts
    /// hold -1; userName and modelName stay null when nothing is found.
    /// </summary>
    internal class SheetInspector
    {
        private Worksheet sheet;

        private string serverName = Labels.Text12;
        private string modelName;

        private string userName;
        private string sheetType =
            Labels.Text13;
        private int rowCount = -1;
        private int columnCount = -1;
        private int cellCount = -1;
        private int pivotTableCount = -1;

        public SheetInspector(Worksheet worksheet)
        {
            sheet = worksheet;
            Inspect();
        }

        public string GetSheetType()
        {
            return sheetType;
        }

        public string GetUserName()
        {
            return userName;
        }

        public int GetPivotTableCount()
        {
            return pivotTableCount;
        }

        public int GetRowCount()
        {
            return rowCount;
        }

        public int GetColumnCount()
        {
            return columnCount;
        }

        public int GetCellCount()
        {
            return cellCount;
        }

        public string GetServerName()
        {
            return serverName;
        }

        public string GetModelName()
        {
            return modelName;
        }

        /// <summary>
        /// Returns true when any workbook-level name contains namePart and its RefersTo text
        /// contains this sheet's name; both tests are plain substring matches. Any exception, such
        /// as from a sheet whose parent is not a Workbook, is logged and gives false.
        /// </summary>
        private bool HasNamedRange(string namePart)
        {
            var found = false;
            try
            {
                foreach (Name definedName in
                    (sheet.Parent as
                         Workbook)?.Names)
                    if (definedName.Name.Contains(namePart) &&
                        (definedName.RefersTo as
                             string)
                        .Contains(sheet.Name))
                    {
                        found = true;
                        break;
                    }
            }
            catch (Exception ex)
            {
                Pelbedex.TM1.AddIn.Debug(ex, Localization.Messages.nk(), namePart, sheet.Name);
            }
            return found;
        }

        /// <summary>
        /// Scans cells row by row from A1 up to AddInConfig.Instance().InspectRows rows and InspectColumns columns, and stops
        /// once both a server formula and a type are found; with limits of 50 and 20, at most 1000
        /// cells are read. It then applies the named-range and marker overrides, takes the
        /// used-range and pivot-table counts, and looks up the user logged in to the found server.
        /// </summary>
        private void Inspect()
        {
            int maxRows = AddInConfig.Instance().InspectRows;
            int maxColumns = AddInConfig.Instance().InspectColumns;
            string value = Localization.Messages.Z();
            bool serverFound = false;

            bool typeFound = false;
            string firstMarker = Localization.Messages.nL();
            string secondMarker = Localization.Messages.nl();
            string thirdMarker = Localization.Messages.nM();
            bool hasFirstMarker = false;
            bool hasSecondMarker = false;
            bool hasThirdMarker = false;

            Pelbedex.TM1.AddIn.Trace(Localization.Messages.nm(), maxRows, maxColumns,
                sheet.Name);

            Range cell = null;
            for (int row = 1; row <= maxRows && !(serverFound && typeFound); row++)
            for (int column = 1;
                column <= maxColumns && !(serverFound && typeFound);
                column++)
            {
                string formula = null;

                cell =
                    sheet.Cells[row, column];
                formula = cell.Formula as string;
                if (cell.HasFormula &&
                    !string.IsNullOrEmpty(formula))
                {
                    Pelbedex.TM1.AddIn.Trace(Localization.Messages.nN(),
                        row, column, formula);
                    // A formula starting with Fu() or nn(), compared case-insensitively, marks a
                    // server cell; its computed value is read as text in the form server:model.
                    if (formula.StartsWith(Localization.Messages.Fu(), System.StringComparison.InvariantCultureIgnoreCase) ||
                        formula.StartsWith(Localization.Messages.nn(), System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        value = cell.Value as string;

                        // An empty or non-text value resets serverName to the sentinel and moves
                        // on to the next column without setting the found flags, so the scan keeps
                        // looking.
                        if (string.IsNullOrEmpty(value))
                        {
                            serverName = Labels.Text12;
                            continue;
                        }

                        Pelbedex.TM1.AddIn.Trace(Localization.Messages.nO(),
                            value);
                        // Only the first server and model found are kept. For a value srv:plan:x
                        // the server is srv and the model is plan, a value with a leading colon
                        // leaves the sentinel in place, and one with no colon leaves no model.
                        if (serverName.Equals
                            (Labels.Text12))
                        {
                            serverName =
                                value.Split(
                                    ':')[
                                    0];
                            if (string
                                .IsNullOrEmpty
                                (
                                    serverName))
                                serverName =
                                    Labels.Text12;
                        }

                        if (modelName ==
                            null)
                            modelName =
                                value.Split(
                                    ':')
                                    .ElementAtOrDefault(1);

                        // Fu() server formulas give Labels.Text28 and nn() ones Labels.Text29.
                        // Either one ends the scan and replaces any type found earlier.
                        sheetType = Labels.Text29;
                        if (formula.StartsWith(Localization.Messages.Fu(), System.StringComparison.InvariantCultureIgnoreCase))
                            sheetType = Labels.Text28;

                        typeFound = true;
                        serverFound = true;
                    }
                    else if (sheetType.Equals
                             (Labels.
                                 Text13))
                    {
                        // Other formulas classify the sheet only while it is still Labels.Text13.
                        // The five prefixes map in order to Labels.Text30 through Text34, and the
                        // first match wins.
                        if (formula.StartsWith(Localization.Messages.no(), System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            sheetType = Labels.Text30;
                            typeFound = true;
                        }
                        else if (formula.StartsWith(Localization.Messages.nP(), System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            sheetType = Labels.Text31;
                            typeFound = true;
                        }
                        else if (formula.StartsWith(Localization.Messages.np(), System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            sheetType = Labels.Text32;
                            typeFound = true;
                        }
                        else if (formula.StartsWith(Localization.Messages.nQ(), System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            sheetType = Labels.Text33;
                            typeFound = true;
                        }
                        else if (formula.StartsWith(Localization.Messages.nq(), System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            sheetType = Labels.Text34;
                            typeFound = true;
                        }
                        else if (formula.Contains(firstMarker)) hasFirstMarker = true;
                        else if (formula.Contains(secondMarker)) hasSecondMarker = true;
                        else if (formula.Contains(thirdMarker)) hasThirdMarker = true;

                        // The marker checks are chained with else, so one formula sets at most one
                        // marker; all three must appear in separate formulas before the sheet
                        // becomes Labels.Text36.
                        if (hasFirstMarker &&
                            hasSecondMarker &&
                            hasThirdMarker)
                        {
                            sheetType = Labels.Text36;
                            typeFound = true;
                        }
                    }
                }
            }

            // A matching named range overrides every other classification with Labels.Text35. The
            // repeated marker test restores Labels.Text36 when a later server formula replaced it
            // during the scan.
            if (HasNamedRange(Localization.Messages.nR()))
            {
                sheetType = Labels.Text35;
            }
            else if (hasFirstMarker && hasSecondMarker && hasThirdMarker)
            {
                sheetType = Labels.Text36;
            }

            // Counts come from UsedRange, the block from the first to the last used cell, so the
            // cell count equals that block's rows times its columns.
            rowCount = sheet.UsedRange.Rows
                .Count;
            columnCount = sheet.UsedRange.Columns
                .Count;
            cellCount = sheet.UsedRange.Cells
                .Count;
            // PivotTables() is called through the _Worksheet interface, and the object it returns
            // is cast to PivotTables to read Count.
            pivotTableCount =
                (
                    ((_Worksheet)sheet)
                        .PivotTables() as PivotTables)
                .Count;

            // The user lookup runs only when a server name was found. The instance must exist in
            // Pelbedex.TM1.API.Instances.Current under that name and be logged in.
            if (!serverName.Equals(Labels.Text12))
                try
                {
                    if (Pelbedex.TM1.
                            API.Instances.Current
                            .TryGetValue(
                                serverName,
                                out
                                Pelbedex.TM1.
                                    API.Instance
                                instance) &&
                        instance != null &&
                        instance
                            .IsLoggedIn)
                    {
                        // ActiveUser runs on a pool thread while this thread blocks until it
                        // returns. FriendlyName is preferred, with Name as the fallback, and a
                        // null user leaves userName null.
                        Pelbedex.TM1.
                            API.User
                        user = System.
                                Threading.
                                    Tasks.
                                        Task.Run
                            (
                                () =>
                                        instance
                                            .ActiveUser())
                            .GetAwaiter()
                            .GetResult
                                ();
                        if (user !=
                            null)
                            userName =
                                !string
                                    .IsNullOrEmpty
                                ( user.FriendlyName )
                                        ? user
                                             .FriendlyName
                                           : user
                                             .Name;

                        Pelbedex.TM1.AddIn.Debug(Localization.Messages.nr(),
                            serverName,
                            userName);
                    }
                }
                catch (Exception ex)
                {
                    // Lookup failures are logged at debug level and leave userName null, while the
                    // type and counts already stored are kept.
                    Pelbedex.TM1.AddIn.Debug(ex, Localization.Messages.nS(), serverName);
                }
        }
    }
}
