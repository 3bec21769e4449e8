namespace TessituraMailChimpCommon
{
    /// <summary>
    /// How a MailChimp subscription is written to Tessitura.
    /// </summary>
    public enum EmailPreferenceMethod
    {
        None,
        Keyword,
        Emarket
    }
}
