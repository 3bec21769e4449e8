/*
 * Syncs email subscription state both ways between a Tessitura list and a MailChimp audience over
 * their REST APIs. Sync first maps each list constituent's primary address, lower-cased, to its
 * constituent id. It then reads the MailChimp members changed since the last sync, writes
 * subscribed or unsubscribed back to Tessitura through WritePreference, and finally upserts every
 * mapped address into MailChimp. All calls go through Send on two HttpClients built once with
 * Basic credentials, and any non-success status throws and stops the run midway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TessituraMailChimpCommon;

public class MailChimpTessituraIntegration(MailChimpTessituraConfiguration config)
{
    /// <summary>
    /// The Tessitura credential joins user, group, machine and password with colons, in that order.
    /// </summary>
    private readonly HttpClient tessitura = Client(config.TessituraBaseURI, $"{config.TessituraUserName}:{config.TessituraUserGroup}:{config.TessituraMachine}:{config.TessituraPassword}");
    private readonly HttpClient mailChimp = Client(string.IsNullOrEmpty(config.MailChimpBaseURI) ? $"https://{config.MailChimpAPIKey.Split('-').Last()}.api.mailchimp.com/3.0/" : config.MailChimpBaseURI, "anystring:" + config.MailChimpAPIKey);

    public event EventHandler<string> StatusUpdate;

    /// <summary>
    /// Writes MailChimp's changes since LastSyncDate (local time of TimeZoneId) to Tessitura, then adds
    /// the list's addresses to MailChimp; a failed call throws.
    /// </summary>
    public void Sync()
    {
        // lower-case address -> constituent id
        var constituents = new Dictionary<string, int>();
        // Each list entry costs one address request, so the number of calls grows with the list.
        foreach (var entry in Send(tessitura, $"Reporting/Lists/{config.TessituraListID}/Contents").AsArray())
        {
            foreach (var address in Send(tessitura, $"CRM/ElectronicAddresses?constituentIds={entry["ConstituentId"]}&primaryOnly=true").AsArray())
            {
                // Lower-casing lets MailChimp addresses match regardless of case; when two
                // constituents share an address, the later id wins.
                constituents[((string)address["Address"]).ToLowerInvariant()] = (int)address["Constituent"]["Id"];
            }
        }

        // Example: 02:00 in a zone five hours behind UTC becomes 07:00, and the sortable format
        // has no offset, so Z is appended.
        var since = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(config.LastSyncDate, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(config.TimeZoneId));
        // count=1000 limits this to a single page of at most 1000 changed members.
        foreach (var member in Send(mailChimp, $"lists/{config.MailChimpListID}/members?since_last_changed={since:s}Z&count=1000")["members"].AsArray())
        {
            var email = (string)member["email_address"];
            var status = (string)member["status"];
            // Members not on the Tessitura list, or with any other status such as pending or
            // cleaned, are skipped.
            if (constituents.TryGetValue(email.ToLowerInvariant(), out var constituentId) && status is "subscribed" or "unsubscribed")
            {
                WritePreference(constituentId, status == "subscribed");
                StatusUpdate?.Invoke(this, $"{email}: {status}, written to Tessitura");
            }
        }

        foreach (var email in constituents.Keys)
        {
            // MailChimp addresses members by the MD5 hex of the lower-cased address, which the map
            // keys already are.
            var hash = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(email)));
            // PUT creates or updates; status_if_new applies only to new members, so an existing
            // unsubscribed member stays unsubscribed, as the reported status shows.
            var member = Send(mailChimp, $"lists/{config.MailChimpListID}/members/{hash}", new JsonObject { ["email_address"] = email, ["status_if_new"] = "subscribed" });
            StatusUpdate?.Invoke(this, $"{email}: in MailChimp as {member["status"]}");
        }
    }

    private void WritePreference(int constituentId, bool subscribed)
    {
        // Emarket reads the whole constituent, replaces its EmarketIndicator id and PUTs it back.
        if (config.EmailPreference == EmailPreferenceMethod.Emarket)
        {
            var constituent = Send(tessitura, $"CRM/Constituents/{constituentId}");
            constituent["EmarketIndicator"] = new JsonObject { ["Id"] = subscribed ? config.EmarketSubscribe : config.EmarketUnsubscribe };
            Send(tessitura, $"CRM/Constituents/{constituentId}", constituent);
            return;
        }

        var keywordId = subscribed ? config.KeywordSubscribe : config.KeywordUnsubscribe;
        // Reuses the constituent's attribute for the chosen keyword if one exists, otherwise
        // builds one; subscribe and unsubscribe use different keywords, so they are separate
        // attributes.
        var attribute = Send(tessitura, $"CRM/Attributes?constituentId={constituentId}").AsArray().FirstOrDefault(found => (int)found["Keyword"]["Id"] == keywordId)
            ?? new JsonObject { ["Constituent"] = new JsonObject { ["Id"] = constituentId }, ["Keyword"] = new JsonObject { ["Id"] = keywordId } };
        attribute["Value"] = subscribed ? config.KeywordSubscribeValue : config.KeywordUnsubscribeValue;
        // Only an attribute read from Tessitura carries an Id, so a built one is POSTed to the
        // collection and a found one is PUT to its own path.
        var isNew = attribute["Id"] == null;
        Send(tessitura, isNew ? "CRM/Attributes" : $"CRM/Attributes/{attribute["Id"]}", attribute, isNew ? HttpMethod.Post : null);
    }

    private static HttpClient Client(string baseUri, string credentials)
    {
        return new HttpClient { BaseAddress = new Uri(baseUri), DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials))) } };
    }

    private static JsonNode Send(HttpClient client, string path, JsonNode body = null, HttpMethod method = null)
    {
        // The method defaults to GET without a body and PUT with one; POST must be passed
        // explicitly.
        var request = new HttpRequestMessage(method ?? (body == null ? HttpMethod.Get : HttpMethod.Put), path) { Content = body == null ? null : new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        // A non-2xx status throws here, and so does a reply body that is not JSON.
        return JsonNode.Parse(client.Send(request).EnsureSuccessStatusCode().Content.ReadAsStream());
    }
}
