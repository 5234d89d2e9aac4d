using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace MoonHistory;

/// <summary>One day on one moon, as recorded in this run's record and the all-time log.</summary>
public sealed class Visit
{
    /// <summary>
    /// Null fields are left out of the line, and Utc stays the text Store wrote, not a parsed date.
    /// </summary>
    internal static readonly JsonSerializerSettings Json = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
    };

    public string Id;
    public string MoonKey;
    public string MoonName;
    public int Day;
    public int Quota;
    public bool Company;
    public bool Challenge;
    /// <summary>Written by the host (true) or by a client (false): a client's own record, or its
    /// all-time copy of a visit the host recorded.</summary>
    public bool Host;
    public string Interior;
    public string Weather;
    public string WeatherLater;
    /// <summary>1 long day, 2 short day, 0 normal or not read.</summary>
    public int Dilation;
    public int? DayPercent;
    public int? GameMinutes;
    public int RealSeconds;
    public List<string> Crew = new();
    public List<Death> Deaths = new();
    public List<string> Events;
    public bool Wipe;
    public bool Fired;
    public int? LivesAfter;
    public int? MoonTotal;
    public int? ShipBefore;
    public int? ShipAfter;
    public int? Haul;
    public string HaulMethod;
    public int? Lost;
    public int? Sold;
    /// <summary>When the visit ended, in the round-trip ("o") format.</summary>
    public string Utc;

    [JsonIgnore]
    public DateTime? UtcTime => DateTime.TryParse(Utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    public string ToJson() => JsonConvert.SerializeObject(this, Json);

    public static Visit FromJson(string json) => JsonConvert.DeserializeObject<Visit>(json, Json);

    /// <summary>A deep copy: flags set on it never reach the original.</summary>
    public Visit Clone() => FromJson(ToJson());
}
