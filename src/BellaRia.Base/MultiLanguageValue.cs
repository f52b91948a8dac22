/*
 * Stores one value per locale key plus the locale treated as primary. SetValue creates the
 * dictionary on first use, and both constructors rely on it to fill the first entry. Locale keys
 * are compared case-sensitively, so "en" and "EN" are separate entries.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class MultiLanguageValue<T>
{
    [JsonProperty(PropertyName = "primaryLocale")]
    [JsonPropertyName("primaryLocale")]
    public string PrimaryLocale { get; set; }

    [JsonProperty(PropertyName = "valuesByLocale")]
    [JsonPropertyName("valuesByLocale")]
    public System.Collections.Generic.Dictionary<string, T> ValuesByLocale { get; set; }

    /// <summary>
    /// The first locale ever set becomes PrimaryLocale, and later calls never move it. For example,
    /// SetValue("Hi") then SetValue("Hallo", "de") leaves PrimaryLocale "en". Setting an existing
    /// locale overwrites its value.
    /// </summary>
    public void SetValue(T value, string locale = "en")
    {
        if (ValuesByLocale == null)
        {
            ValuesByLocale = new System.Collections.Generic.Dictionary<string, T>();
        }

        if (PrimaryLocale == null)
        {
            PrimaryLocale = locale;
        }

        ValuesByLocale[locale] = value;
    }

    public MultiLanguageValue()
    {
    }

    public MultiLanguageValue(T value, string locale = "en")
    {
        SetValue(value, locale);
    }
}
