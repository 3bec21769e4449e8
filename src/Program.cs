/*
 * Reads the executable's appSettings into a MailChimpTessituraConfiguration, checks it with
 * Verify, runs one sync while printing its status messages to the console, and then stores the
 * sync start time as LastSyncDate in the same config file. A missing key leaves its value as an
 * empty string or -1. The Keywords setting chooses between keyword-based and emarket-based email
 * preferences, and only the matching IDs are read. The start time is captured before Sync and
 * saved only after Sync returns.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using TessituraMailChimpCommon;

namespace TessituraMailChimpNightly
{
    class Program
    {

        static void Main(string[] args)
        {
            // The opened Configuration object is kept because the same file is changed and saved
            // at the end of Main.
            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = configFile.AppSettings;

            // retrieve app config items
            string apiKey = "";
            string mailChimpUri = "";
            string listId = "";
            int segmentId = -1;
            string tessUri = "";
            string tessUsername = "";
            string tessPassword = "";
            string tessUserGroup = "";
            string tessMachine = "";
            int tessList = -1;
            string subscribeAttributeValue = "";
            string unsubscribeAttributeValue = "";
            int subscribeKeywordId = -1;
            int unsubscribeKeywordId = -1;
            int emarketSubscribeId = -1;
            int emarketUnsubscribeId = -1;
            var emailPreferenceMethod = EmailPreferenceMethod.None;

            DateTime lastSync;
            if (settings.Settings["LastSyncDate"] != null)
            {
                // This parses the text written at the end of Main in yyyy-MM-dd HH:mm:ss form. A
                // value that cannot be parsed throws before any sync runs.
                lastSync = Convert.ToDateTime(settings.Settings["LastSyncDate"].Value);
            }
            else
            {
                // With no saved date, the sync covers the previous 24 hours. For example, a run at
                // 02:00 reaches back to 02:00 the day before.
                lastSync = DateTime.Now.Subtract(new TimeSpan(24, 0, 0));
            }

            if (settings.Settings["MailChimpAPIKey"] != null)
            {
                apiKey = settings.Settings["MailChimpAPIKey"].Value;
            }

            if (settings.Settings["MailChimpBaseURI"] != null)
            {
                mailChimpUri = settings.Settings["MailChimpBaseURI"].Value;
            }

            if (settings.Settings["MailChimpList"] != null)
            {
                listId = settings.Settings["MailChimpList"].Value;
            }

            if (settings.Settings["TessituraBaseURI"] != null)
            {
                tessUri = settings.Settings["TessituraBaseURI"].Value;
            }

            if (settings.Settings["TessituraUsername"] != null)
            {
                tessUsername = settings.Settings["TessituraUsername"].Value;
            }

            if (settings.Settings["TessituraPassword"] != null)
            {
                tessPassword = settings.Settings["TessituraPassword"].Value;
            }

            if (settings.Settings["TessituraUserGroup"] != null)
            {
                tessUserGroup = settings.Settings["TessituraUserGroup"].Value;
            }

            if (settings.Settings["TessituraMachine"] != null)
            {
                tessMachine = settings.Settings["TessituraMachine"].Value;
            }

            if (settings.Settings["TessituraList"] != null)
            {
                // Non-numeric text throws a FormatException. A missing key leaves the -1 default.
                tessList = Convert.ToInt32(settings.Settings["TessituraList"].Value);
            }

            if (settings.Settings["Keywords"] != null)
            {
                // Only the exact text "1" selects keywords. Any other value, including "0" or an
                // empty string, selects emarket. If the Keywords key is absent, the method stays
                // None and neither set of IDs is read.
                if (settings.Settings["Keywords"].Value == "1")
                {
                    emailPreferenceMethod = EmailPreferenceMethod.Keyword;

                    if (settings.Settings["SubscribeAttributeValue"] != null)
                    {
                        subscribeAttributeValue = settings.Settings["SubscribeAttributeValue"].Value;
                    }

                    if (settings.Settings["UnsubscribeAttributeValue"] != null)
                    {
                        unsubscribeAttributeValue = settings.Settings["UnsubscribeAttributeValue"].Value;
                    }

                    if (settings.Settings["SubscribeKeywordID"] != null)
                    {
                        subscribeKeywordId = Convert.ToInt32(settings.Settings["SubscribeKeywordID"].Value);
                    }

                    if (settings.Settings["UnsubscribeKeywordID"] != null)
                    {
                        unsubscribeKeywordId = Convert.ToInt32(settings.Settings["UnsubscribeKeywordID"].Value);
                    }
                }
                else
                {
                    emailPreferenceMethod = EmailPreferenceMethod.Emarket;

                    if (settings.Settings["EmarketSubscribeID"] != null)
                    {
                        emarketSubscribeId = Convert.ToInt32(settings.Settings["EmarketSubscribeID"].Value);
                    }

                    if (settings.Settings["EmarketUnsubscribeID"] != null)
                    {
                        emarketUnsubscribeId = Convert.ToInt32(settings.Settings["EmarketUnsubscribeID"].Value);
                    }    
                }                
            }

            // TimeZoneId is taken from the machine that runs the job, not from the config file.
            var config = new MailChimpTessituraConfiguration()
            {
                TessituraBaseURI = tessUri,
                TessituraListID = tessList,
                TessituraUserName = tessUsername,
                TessituraMachine = tessMachine,
                TessituraPassword = tessPassword,
                TessituraUserGroup = tessUserGroup,
                MailChimpBaseURI = mailChimpUri,
                MailChimpAPIKey = apiKey,
                MailChimpListID = listId,
                MailChimpSegmentID = segmentId,
                EmailPreference = emailPreferenceMethod,
                KeywordSubscribe = subscribeKeywordId,
                KeywordUnsubscribe = unsubscribeKeywordId,
                KeywordSubscribeValue = subscribeAttributeValue,
                KeywordUnsubscribeValue = unsubscribeAttributeValue,
                EmarketSubscribe = emarketSubscribeId,
                EmarketUnsubscribe = emarketUnsubscribeId,
                LastSyncDate = lastSync,
                TimeZoneId = TimeZoneInfo.Local.Id
            };

            if (!config.Verify())
            {
                // On failure the program waits for Enter so the message stays visible, then exits
                // without changing LastSyncDate.
                Console.WriteLine("Unable to run the nightly sync - not all configuration options are present.  Please re-configure the nightly job using the MailChimp-Tessitura configuration tool.");
                Console.ReadLine();
                return;
            }

            // saved below, so the next run reads changes made during the sync
            var syncStarted = DateTime.Now;
            var integration = new MailChimpTessituraIntegration(config);
            // The handler is attached before Sync so that messages raised from the very start of
            // the sync are printed.
            integration.StatusUpdate += StatusUpdate;
            integration.Sync();

            // update last sync date
            settings.Settings.Remove("LastSyncDate");
            // Remove followed by Add replaces any earlier value. For example, a sync that starts
            // at 02:00 and finishes at 02:20 stores 02:00, so the next run begins its window at
            // 02:00.
            settings.Settings.Add("LastSyncDate", syncStarted.ToString("yyyy-MM-dd HH:mm:ss"));
            // Modified mode writes only changed settings back to the executable's config file. If
            // Sync throws, this line is never reached, so the old date stays and the next run
            // covers the same window again.
            configFile.Save(ConfigurationSaveMode.Modified);                      
        }

        /// <summary>
        /// Matches the StatusUpdate event and writes each status message to its own console line.
        /// </summary>
        private static void StatusUpdate(object sender, string status)
        {
            Console.WriteLine(status);
        }     
    }
}
