/*
 * Holds the connection details and option ids that the sync reads, and Verify checks that they are
 * set before a run. Ids use -1 for unset and texts use null or empty. Verify checks the Keyword or
 * the Emarket options according to EmailPreference, and None never passes.
 */
using System;

namespace TessituraMailChimpCommon;

public class MailChimpTessituraConfiguration
{
    public string TessituraBaseURI { get; set; }
    public int TessituraListID { get; set; }
    public string TessituraUserName { get; set; }
    public string TessituraMachine { get; set; }
    public string TessituraPassword { get; set; }
    public string TessituraUserGroup { get; set; }
    /// <summary>
    /// Optional: when empty, the integration builds the address from the part of the API key after
    /// its last dash.
    /// </summary>
    public string MailChimpBaseURI { get; set; }
    public string MailChimpAPIKey { get; set; }
    public string MailChimpListID { get; set; }
    public int MailChimpSegmentID { get; set; }
    public EmailPreferenceMethod EmailPreference { get; set; }
    public int KeywordSubscribe { get; set; }
    public int KeywordUnsubscribe { get; set; }
    public string KeywordSubscribeValue { get; set; }
    public string KeywordUnsubscribeValue { get; set; }
    public int EmarketSubscribe { get; set; }
    public int EmarketUnsubscribe { get; set; }
    /// <summary>
    /// Read as wall-clock time in TimeZoneId; the integration converts it to UTC for the MailChimp
    /// change filter.
    /// </summary>
    public DateTime LastSyncDate { get; set; }
    public string TimeZoneId { get; set; }

    /// <summary>
    /// Whether the options the sync needs, with those of the chosen method, are set (not -1 or empty).
    /// </summary>
    public bool Verify()
    {
        // Example: Emarket with EmarketSubscribe 3 and EmarketUnsubscribe -1 gives false, so
        // Verify fails whatever the texts hold.
        var methodOptions = EmailPreference switch
        {
            EmailPreferenceMethod.Keyword => KeywordSubscribe != -1 && KeywordUnsubscribe != -1 && !string.IsNullOrEmpty(KeywordSubscribeValue) && !string.IsNullOrEmpty(KeywordUnsubscribeValue),
            EmailPreferenceMethod.Emarket => EmarketSubscribe != -1 && EmarketUnsubscribe != -1,
            _ => false
        };
        // MailChimpBaseURI is left out because it can be derived; TimeZoneId and LastSyncDate are
        // not checked here.
        var texts = new[] { TessituraBaseURI, TessituraUserName, TessituraPassword, TessituraUserGroup, TessituraMachine, MailChimpAPIKey, MailChimpListID };
        return methodOptions && TessituraListID != -1 && !Array.Exists(texts, string.IsNullOrEmpty);
    }
}
