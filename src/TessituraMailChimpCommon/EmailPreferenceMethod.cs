/*
 * Selects how a sync records a subscription in Tessitura: keyword attribute, Emarket indicator, or
 * neither.
 */
namespace TessituraMailChimpCommon;

public enum EmailPreferenceMethod
{
    None,
    Keyword,
    Emarket
}
