/*
 * Loads the license file kept beside the add-in and decides whether it is valid. It returns a
 * License that always has IsValid set and, when a check fails, a Status text. The static
 * constructor runs once and fixes the embedded key and the file path. LoadLicense hands both to
 * LicenseReader, copies the decoded fields, and then branches on TrialDays. Zero means a full
 * license bound to machine or domain names with an expiry date; any other value means a trial that
 * ends a set number of days after installation.
 */
using App.ButtonMigration;
using Pelbedex.TM1;
using NLog;
using System;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;

namespace Addin
{
    internal class LicenseProvider
    {
        /// <summary>
        /// Key text read from an embedded manifest resource. It and licensePath are set once in the
        /// static constructor and reused by every LoadLicense call.
        /// </summary>
        private static string licenseKey;
        private static string licensePath;
        private static Logger logger;

        /// <summary>
        /// If the named resource is absent, GetManifestResourceStream returns null and the
        /// StreamReader constructor throws, so type initialisation fails and every later use of
        /// this class throws.
        /// </summary>
        static LicenseProvider()
        {
            LicenseProvider.logger = LogManager.GetLogger(Localization.Messages.b());
            LicenseProvider.licensePath = Path.Combine(AddIn.bgs, Localization.Messages.dF());
            string name = Localization.Messages.df();
            using (StreamReader streamReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(name)))
            {
                LicenseProvider.licenseKey = streamReader.ReadToEnd();
            }
        }

        public static License LoadLicense()
        {
            // a() is called before any field is read. Any exception from it, from a getter or from
            // a check below ends in the catch, which marks the license invalid.
            LicenseReader reader = new LicenseReader(LicenseProvider.licenseKey, LicenseProvider.licensePath);
            License license = new License();
            try
            {
                reader.a();
                license.Id = reader.d();
                license.Name = reader.E();
                license.InstallDate = reader.H();
                license.TrialDays = reader.C();
                license.Attributes = reader.F();
                license.ExpirationDate = reader.b();

                // A TrialDays value of exactly zero selects the full-license path; every other
                // value is treated as a trial.
                if (license.TrialDays == 0)
                {
                    // ServerName may list several names separated by semicolons. Upper-casing
                    // makes the comparisons ignore case, since every candidate name is upper-cased
                    // as well; for example "pc1;dom1" yields PC1 and DOM1.
                    string[] serverNames = license.ServerName.ToUpperInvariant().Split(';');
                    bool matched = false;
                    // Each listed name is compared in turn with the host name, the DNS domain, the
                    // computer's Active Directory domain and two environment variables. The first
                    // equal value sets matched and leaves the loop.
                    foreach (string serverName in serverNames)
                    {
                        if (serverName == GetMachineName()) { matched = true; break; }
                        logger.Debug(Localization.Messages.dG(), GetMachineName(), serverName);
                        // Each lookup has its own try block, so a source that throws only produces
                        // a debug log and the next source is still tried. For example,
                        // Domain.GetComputerDomain throws on a machine that is not joined to a
                        // domain.
                        try
                        {
                            string dnsDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName.ToUpperInvariant();

                            if (!string.IsNullOrEmpty(dnsDomain))
                            {
                                if (serverName == dnsDomain) { matched = true; break; }
                                logger.Debug(Localization.Messages.dg(), dnsDomain, serverName);
                            }
                        }
                        catch (Exception)
                        {
                            logger.Debug(Localization.Messages.dH());
                        }
                        if (!matched)
                        {
                            try
                            {
                                string computerDomain = Domain.GetComputerDomain().Name.ToUpperInvariant();
                                if (!string.IsNullOrEmpty(computerDomain)) { if (serverName == computerDomain) { matched = true; break; } logger.Debug(Localization.Messages.dh(), computerDomain, serverName); }
                            }
                            catch (Exception)
                            {
                                logger.Debug(Localization.Messages.dI());
                            }
                        }
                        if (!matched)
                        {
                            try
                            {
                                string firstVariable = Helper.GetEnvironmentVariable(Localization.Messages.di()).ToUpperInvariant();
                                if (!string.IsNullOrEmpty(firstVariable)) { if (serverName == firstVariable) { matched = true; break; } logger.Debug(Localization.Messages.dJ(), firstVariable, serverName); }
                            }
                            catch (Exception)
                            {
                                logger.Debug(Localization.Messages.dj());
                            }
                        }
                        if (!matched)
                        {
                            try
                            {
                                string secondVariable = Helper.GetEnvironmentVariable(Localization.Messages.dK()).ToUpperInvariant();
                                if (!string.IsNullOrEmpty(secondVariable)) { if (serverName == secondVariable) { matched = true; break; } logger.Debug(Localization.Messages.dk(), secondVariable, serverName); }
                            }
                            catch (Exception) { logger.Debug(Localization.Messages.dL()); }
                        }
                    }
                    // A name mismatch invalidates the license only when this whole condition
                    // holds. The returned Status includes the upper-cased ServerName list.
                    if (!matched && license.ExpirationDate >= DateTime.Now.AddYears(3))
                    {
                        license.IsValid = false;
                        license.Status = string.Format(Localization.Messages.dl(), license.ServerName.ToUpperInvariant());
                        logger.Warn(Localization.Messages.E(), license.Status);
                        return license;
                    }
                    // On this path DaysRemaining truncates the days to expiry toward zero, so a
                    // license that is 0.5 days past expiry gives 0 and passes. It fails only from
                    // one full day after ExpirationDate.
                    if (license.DaysRemaining() < 0.0)
                    {
                        license.IsValid = false;
                        license.Status = Localization.Messages.dM();
                        logger.Warn(Localization.Messages.E(), license.Status);
                        return license;
                    }
                }
                else
                {
                    license.isTrial = true;
                    // The trial ends one day after install date plus TrialDays; for example, 30
                    // trial days installed on day 0 end on day 31. The earlier of this date and
                    // the file's own expiry is kept.
                    DateTime trialEnd = license.InstallDate.AddDays(license.TrialDays + 1);
                    if (trialEnd < license.ExpirationDate)
                    {
                        license.ExpirationDate = trialEnd;
                    }
                    // TrialDays is overwritten with the fractional days left, which DaysRemaining
                    // and Status then report. With 0.6 days left, DaysRemaining truncates to 0 and
                    // the check below fails, so a trial stops once less than one full day remains.
                    license.TrialDays = (license.ExpirationDate - DateTime.Now).TotalDays;
                    if (license.DaysRemaining() <= 0.0)
                    {
                        license.IsValid = false;
                        license.Status = Localization.Messages.dm();
                        logger.Warn(Localization.Messages.E(), license.Status);
                        return license;
                    }
                }
                // Reached only when no check above returned early.
                license.IsValid = true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, Localization.Messages.dN());
                // The exception message becomes the user-visible Status.
                license.Status = ex.Message;
                license.IsValid = false;
            }
            return license;
        }

        /// <summary>
        /// Prefers the DNS host name and falls back to Environment.MachineName if the lookup
        /// throws. Both are upper-cased to match the upper-cased ServerName entries.
        /// </summary>
        public static string GetMachineName()
        {
            string text = Localization.Messages.Z();

            try
            {
                text = Dns.GetHostName().ToUpperInvariant();
            }
            catch (Exception ex)
            {
                logger.Debug(ex, Localization.Messages.dn());
                text = Environment.MachineName.ToUpperInvariant();
            }
            return text;
        }
        public static string GetLicensePath()
        {
            return licensePath;
        }
        /// <summary>
        /// Checks only that the file is present; its content is read and verified only by
        /// LoadLicense.
        /// </summary>
        public static bool LicenseFileExists()
        {
            return File.Exists(licensePath);
        }

        private readonly object syncRoot = new object();
    }
}
