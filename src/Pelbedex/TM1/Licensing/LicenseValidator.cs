/*
 * Builds a License from a license file and decides whether it is valid. A static constructor reads
 * a key from an embedded resource and fixes the file path. Validate passes both to p, copies the
 * values it returns into the License, and then checks either the allowed server names or the trial
 * period. An exception raised inside Validate's try block becomes an invalid License whose Status
 * is the exception message. HostName, LicenseFilePath and LicenseFileExists expose the values the
 * checks use.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using NLog;
using IPGlobalProperties = System.Net.NetworkInformation.IPGlobalProperties;

namespace Pelbedex.TM1.Licensing
{
    internal class LicenseValidator
    {
        private static string licenseKey;
        private static string licenseFilePath;
        private static NLog.Logger logger;
        /// <summary>
        /// Runs once, before the class is first used. If the named resource is absent,
        /// GetManifestResourceStream returns null and the StreamReader constructor throws, so the
        /// type fails to initialise and every later access throws TypeInitializationException.
        /// </summary>
        static LicenseValidator()
        {
            logger = NLog.LogManager.GetLogger(abo.aic.b());
            licenseFilePath = System.IO.Path.Combine(Pelbedex.TM1.AddIn.alj, abo.aic.Dz());
            string resourceName = abo.aic.dA();
            using (System.IO.StreamReader reader = new System.IO.StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)))
            {
                // The whole resource text is kept as the key and handed to p on each Validate
                // call.
                licenseKey = reader.ReadToEnd();
            }
        }
        public static License Validate()
        {
            // Built outside the try, so an exception from this constructor is not turned into an
            // invalid License.
            p licenseFile = new p(licenseKey, licenseFilePath);
            License license = new License();
            try
            {
                licenseFile.a();
                license.Id = licenseFile.d();
                license.Name = licenseFile.E();
                license.InstallDate = licenseFile.H();
                license.TrialDays = licenseFile.C();
                license.Attributes = licenseFile.F();
                license.ExpirationDate = licenseFile.b();
                // A TrialDays of zero takes the server-name branch; any other value takes the
                // trial branch below.
                if (license.TrialDays == 0)
                {
                    // ServerName is upper-cased and split on semicolons, so "srv1;Corp" gives SRV1
                    // and CORP; every candidate below is upper-cased too, which makes the
                    // comparison case-insensitive.
                    string[] serverNames = license.ServerName.ToUpper().Split(';');
                    bool matched = false;
                    foreach (string serverName in serverNames)
                    {
                        // Each listed name is compared in turn with the host name, the IP network
                        // domain, the Active Directory computer domain and two environment
                        // variables; the first equal value sets matched and break leaves the loop.
                        if (serverName == HostName)
                        {
                            matched = true;
                            break;
                        }
                        else
                        {
                            logger.Debug(abo.aic.da() + HostName);
                        }
                        // Each lookup has its own try, so a lookup that throws only logs, and
                        // matching moves on to the next candidate.
                        try
                        {
                            string networkDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName.ToUpper();
                            if (!string.IsNullOrEmpty(networkDomain))
                            {
                                if (serverName == networkDomain)
                                {
                                    matched = true;
                                    break;
                                }
                                else
                                {
                                    logger.Debug(abo.aic.dB() + networkDomain);
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                            logger.Debug(abo.aic.db());
                        }
                        if (!matched)
                        {
                            try
                            {
                                // GetComputerDomain throws when the machine is not joined to a
                                // domain; the catch below logs this and matching continues.
                                string computerDomain = Domain.GetComputerDomain().Name.ToUpper();
                                if (!string.IsNullOrEmpty(computerDomain))
                                {
                                    if (serverName == computerDomain)
                                    {
                                        matched = true;
                                        break;
                                    }
                                    else
                                    {
                                        logger.Debug(abo.aic.dC() + computerDomain);
                                    }
                                }
                            }
                            catch (System.Exception)
                            {
                                logger.Debug(abo.aic.dc());
                            }
                        }
                        if (!matched)
                        {
                            try
                            {
                                string firstVariable = Helper.GetEnvironmentVariable(abo.aic.dD()).ToUpper();
                                if (!string.IsNullOrEmpty(firstVariable))
                                {
                                    if (serverName == firstVariable)
                                    {
                                        matched = true;
                                        break;
                                    }
                                    else
                                    {
                                        logger.Debug(abo.aic.dd() + firstVariable);
                                    }
                                }
                            }
                            catch (System.Exception)
                            {
                                logger.Debug(abo.aic.dE());
                            }
                        }
                        if (!matched)
                        {
                            try
                            {
                                string secondVariable = Helper.GetEnvironmentVariable(abo.aic.de()).ToUpper();
                                if (!string.IsNullOrEmpty(secondVariable))
                                {
                                    if (serverName == secondVariable)
                                    {
                                        matched = true;
                                        break;
                                    }
                                    else
                                    {
                                        logger.Debug(abo.aic.dF() + secondVariable);
                                    }
                                }
                            }
                            catch (System.Exception)
                            {
                                logger.Debug(abo.aic.df());
                            }
                        }
                    }
                    // A mismatch alone rejects the license only when ExpirationDate is at least
                    // three years from now; otherwise validation goes on to the expiry check
                    // below.
                    if (!matched && license.ExpirationDate >= DateTime.Now.AddYears(3))
                    {
                        license.IsValid = false;
                        license.Status = string.Format(abo.aic.dG(), license.ServerName.ToUpper());
                        logger.Warn(license.Status);
                        return license;
                    }
                    // A negative remaining count fails here, while zero still passes, unlike the
                    // trial branch, where zero fails.
                    if (license.DaysRemaining() < 0)
                    {
                        license.IsValid = false;
                        license.Status = abo.aic.dg();
                        logger.Warn(license.Status);
                        return license;
                    }
                }
                else
                {
                    license.isTrial = true;
                    // The trial lasts TrialDays plus one from InstallDate and is capped by
                    // ExpirationDate: installed 10 days ago with TrialDays 30 gives an end 21 days
                    // from now, which replaces any later ExpirationDate.
                    DateTime trialEnd = license.InstallDate.AddDays(license.TrialDays + 1);
                    if (trialEnd < license.ExpirationDate)
                    {
                        license.ExpirationDate = trialEnd;
                    }
                    // TrialDays is overwritten with the fractional days left, so after Validate it
                    // holds the remaining time and no longer the configured trial length.
                    license.TrialDays = (license.ExpirationDate.Subtract(DateTime.Now)).TotalDays;
                    if (license.DaysRemaining() <= 0)
                    {
                        license.IsValid = false;
                        license.Status = abo.aic.dH();
                        logger.Warn(license.Status);
                        return license;
                    }
                }
                // Reached only when no check above has returned early.
                license.IsValid = true;
            }
            catch (System.Exception e)
            {
                // Covers failures of the p calls and of the checks alike; Status carries the raw
                // exception message.
                license.Status = e.Message;
                license.IsValid = false;
            }
            return license;
        }
        /// <summary>
        /// Recomputed on every read, which the loop above does once per listed name. The DNS host
        /// name is used, falling back to the machine name if DNS throws, and both are upper-cased
        /// to match the server list.
        /// </summary>
        public static string HostName
        {
            get
            {
                string hostName = abo.aic.y();
                try
                {
                    hostName = System.Net.Dns.GetHostName().ToUpper();
                }
                catch (System.Exception e)
                {
                    logger.Debug(abo.aic.dh() + e.Message);
                    hostName = System.Environment.MachineName.ToUpper();
                }
                return hostName;
            }
        }
        public static string LicenseFilePath
        {
            get
            {
                return licenseFilePath;
            }
        }
        /// <summary>
        /// Checks the disk on each read, so the result can change between reads.
        /// </summary>
        public static bool LicenseFileExists
        {
            get
            {
                return System.IO.File.Exists(licenseFilePath);
            }
        }
        private readonly object syncRoot = new object();
    }
}
