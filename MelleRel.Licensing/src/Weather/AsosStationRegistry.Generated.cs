/*
 * Holds a fixed table that maps integer station ids to one or more date ranges, and answers
 * whether a station was operating on a given day. The table is built once as an ordinary
 * dictionary and frozen when the type initializes, so nothing changes it afterwards, and the id
 * set is derived from its keys during that same initialization. Callers either test membership
 * through StationIds or pass a station and a DateOnly to IsOperatingAt, which does one dictionary
 * lookup and then a linear scan of that station's ranges. A range's start is inclusive, a present
 * end is inclusive too, and a null end leaves the range open.
 */
using System;
using System.Collections.Frozen;
using System.Linq;

namespace MelleRel.Licensing.Weather;

/// <summary>
/// An id missing from the table makes IsOperatingAt return false rather than throw. For a listed
/// station a day counts when any range covers it, so consecutive ranges that share a boundary day
/// cause no trouble, but gaps are not bridged. For 136, 1978-05-01 is the inclusive end of the
/// first range and returns true, 1980-06-01 lies between 1978-05-01 and 1983-01-01 and returns
/// false, and any day from 1983-01-01 on returns true through the open end. For 140, 2003-12-15
/// lies after 2003-12-01 and before 2003-12-31 and returns false. DateOnly carries no time zone, so
/// callers must pick the UTC day themselves.
/// </summary>
public static class AsosStationRegistry
{
    /// <summary>
    /// Hex form of a 32-byte SHA-256 digest, 64 characters, for the source catalog. Nothing in this
    /// class computes or compares it, so edits to Periods do not change it. Being const, its value
    /// is copied into every assembly that reads it at compile time, and those assemblies see a new
    /// value only after they are rebuilt.
    /// </summary>
    public const string CatalogSha256 = "ea3f30ddb0a72ed1f98a97f24618bbf5c9b7e13328cbd61d577da3f4535a5d15";

    // <station> → ((effective_from, effective_to|null),...), in UTC days.
    private static readonly System.Collections.Frozen.FrozenDictionary<int, System.ValueTuple<System.DateOnly, System.DateOnly?>[]> Periods =
        new System.Collections.Generic.Dictionary<int, System.ValueTuple<System.DateOnly, System.DateOnly?>[]>
        {
            [90] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1968, 1, 1), null) },
            [93] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2016, 10, 1), null) },
            [95] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1988, 1, 1), null) },
            [98] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1998, 2, 1), null) },
            [99] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2001, 12, 7), new DateOnly(2013, 10, 22)), (new DateOnly(2013, 10, 22), null) },
            [100] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1971, 7, 15), new DateOnly(2006, 11, 7)), (new DateOnly(2006, 11, 7), null) },
            [101] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1966, 1, 1), null) },
            [102] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2000, 11, 1), new DateOnly(2018, 5, 1)), (new DateOnly(2018, 5, 1), null) },
            [104] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2008, 7, 28), null) },
            [105] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1911, 10, 3), null) },
            [106] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1992, 5, 1), null) },
            [108] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1907, 10, 1), new DateOnly(2010, 8, 16)), (new DateOnly(2010, 8, 16), null) },
            [112] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1904, 8, 29), new DateOnly(2013, 10, 22)), (new DateOnly(2013, 10, 22), null) },
            [114] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1971, 9, 6), null) },
            [115] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1938, 8, 10), null) },
            [116] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1984, 1, 1), new DateOnly(1990, 12, 31)) },
            [119] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1964, 1, 1), new DateOnly(2019, 7, 24)), (new DateOnly(2019, 7, 24), null) },
            [121] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1994, 12, 1), null) },
            [127] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 1), null) },
            [129] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1968, 1, 1), null) },
            [130] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1971, 1, 12), new DateOnly(2020, 12, 4)), (new DateOnly(2020, 12, 4), null) },
            [131] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1967, 1, 1), null) },
            [133] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1969, 1, 1), null) },
            [135] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1937, 1, 11), null) },
            [136] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1973, 1, 1), new DateOnly(1978, 5, 1)), (new DateOnly(1983, 1, 1), null) },
            [137] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2002, 1, 1), null) },
            [138] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1943, 1, 1), null) },
            [140] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1968, 1, 1), new DateOnly(2003, 12, 1)), (new DateOnly(2003, 12, 31), null) },
            [143] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1907, 1, 31), new DateOnly(2017, 8, 25)), (new DateOnly(2017, 8, 25), null) },
            [146] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1918, 6, 23), new DateOnly(2015, 7, 1)), (new DateOnly(2015, 7, 1), null) },
            [152] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1932, 1, 6), new DateOnly(2016, 4, 1)), (new DateOnly(2016, 4, 1), new DateOnly(2017, 8, 25)), (new DateOnly(2017, 8, 25), null) },
            [155] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1985, 7, 1), new DateOnly(2004, 12, 16)), (new DateOnly(2004, 12, 16), new DateOnly(2010, 7, 22)), (new DateOnly(2010, 7, 22), null) },
            [156] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1939, 5, 1), null) },
            [159] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1904, 4, 9), null) },
            [162] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1968, 1, 1), null) },
            [164] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1993, 1, 1), new DateOnly(2000, 7, 31)) },
            [165] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1904, 4, 8), new DateOnly(2019, 10, 31)), (new DateOnly(2019, 10, 31), null) },
            [168] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1942, 3, 1), null) },
            [169] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1997, 1, 1), null) },
            [170] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1971, 1, 31), null) },
            [172] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2010, 12, 1), null) },
            [174] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2011, 4, 1), null) },
            [175] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2001, 11, 3), new DateOnly(2019, 8, 1)) },
            [176] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2013, 10, 10), new DateOnly(2015, 6, 11)) },
            [177] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2015, 11, 3), new DateOnly(2017, 10, 31)), (new DateOnly(2017, 10, 31), null) },
            [181] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2022, 1, 21), new DateOnly(2023, 5, 1)), (new DateOnly(2023, 5, 1), null) },
            [184] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1923, 5, 1), null) },
            [185] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1988, 1, 1), null) },
            [187] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2007, 3, 27), new DateOnly(2008, 9, 4)) },
            [188] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1971, 7, 15), new DateOnly(2008, 9, 4)), (new DateOnly(2008, 9, 4), null) },
            [189] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1961, 1, 1), new DateOnly(2010, 11, 9)), (new DateOnly(2010, 11, 9), null) },
            [192] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1969, 3, 1), new DateOnly(2005, 11, 23)), (new DateOnly(2005, 11, 23), null) },
            [201] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 11), null) },
            [202] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 11), null) },
            [203] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 11), null) },
            [211] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1971, 12, 1), new DateOnly(2025, 7, 30)), (new DateOnly(2025, 7, 30), null) },
            [212] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1971, 9, 27), null) },
            [214] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1971, 2, 28), new DateOnly(1996, 1, 1)) },
            [216] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1985, 8, 1), null) },
            [217] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2010, 8, 6), new DateOnly(2023, 7, 1)), (new DateOnly(2023, 7, 1), new DateOnly(2025, 12, 17)), (new DateOnly(2025, 12, 17), null) },
            [221] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 11), null) },
            [226] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 9), null) },
            [232] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 8), new DateOnly(2016, 4, 1)), (new DateOnly(2016, 4, 1), null) },
            [235] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 24), null) },
            [236] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 9), null) },
            [238] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 9), null) },
            [239] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2019, 5, 31), new DateOnly(2020, 4, 1)), (new DateOnly(2020, 4, 1), null) },
            [243] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 3, 1), null) },
            [244] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1970, 6, 2), null) },
            [245] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1970, 1, 5), new DateOnly(2016, 11, 1)), (new DateOnly(2016, 11, 1), null) },
            [247] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 4), new DateOnly(2013, 8, 1)), (new DateOnly(2013, 8, 1), new DateOnly(2017, 8, 25)), (new DateOnly(2017, 8, 25), null) },
            [248] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1988, 1, 1), null) },
            [251] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2007, 11, 1), new DateOnly(2008, 11, 28)), (new DateOnly(2008, 11, 28), new DateOnly(2010, 12, 1)), (new DateOnly(2010, 12, 1), new DateOnly(2026, 6, 2)), (new DateOnly(2026, 6, 2), null) },
            [252] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2007, 11, 26), null) },
            [253] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2008, 2, 13), null) },
            [254] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2008, 7, 16), null) },
            [255] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2008, 12, 26), new DateOnly(2010, 7, 22)), (new DateOnly(2010, 7, 22), null) },
            [256] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 21), new DateOnly(2011, 4, 1)), (new DateOnly(2011, 4, 1), new DateOnly(2012, 7, 2)) },
            [257] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2008, 12, 26), null) },
            [258] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2010, 2, 8), new DateOnly(2010, 3, 11)), (new DateOnly(2010, 3, 11), null) },
            [259] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2009, 11, 10), new DateOnly(2021, 2, 25)), (new DateOnly(2021, 2, 25), null) },
            [260] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 21), null) },
            [261] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1971, 2, 3), null) },
            [262] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 22), new DateOnly(2017, 8, 25)), (new DateOnly(2017, 8, 25), null) },
            [263] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2010, 6, 21), null) },
            [264] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2010, 6, 21), null) },
            [265] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1971, 7, 15), new DateOnly(2007, 3, 27)) },
            [266] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2011, 1, 1), new DateOnly(2017, 8, 25)), (new DateOnly(2017, 8, 25), null) },
            [268] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2014, 5, 9), null) },
            [271] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1988, 1, 1), new DateOnly(2020, 12, 4)), (new DateOnly(2020, 12, 4), null) },
            [272] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 11, 28), null) },
            [273] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1973, 1, 1), new DateOnly(2020, 12, 4)), (new DateOnly(2020, 12, 4), null) },
            [276] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2010, 9, 1), new DateOnly(2020, 12, 4)), (new DateOnly(2020, 12, 4), null) },
            [277] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 3), null) },
            [278] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1973, 1, 1), null) },
            [279] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1973, 1, 1), null) },
            [281] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 21), null) },
            [283] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2010, 8, 6), new DateOnly(2020, 11, 4)), (new DateOnly(2020, 11, 4), null) },
            [284] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 24), new DateOnly(2011, 3, 4)), (new DateOnly(2011, 3, 4), null) },
            [285] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1973, 1, 1), null) },
            [288] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1973, 1, 1), null) },
            [289] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 3, 30), null) },
            [294] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 24), null) },
            [295] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(1972, 1, 24), null) },
            [296] = new (System.DateOnly, System.DateOnly?)[] { (new DateOnly(2025, 4, 25), null) },
        }.ToFrozenDictionary();

    /// <summary>
    /// Must stay declared after Periods: static field initializers run in text order, so moving
    /// this line above would read a null Periods and fail the type initializer with
    /// TypeInitializationException. The set is taken once at type load and holds every listed
    /// station, including ones whose periods have all ended, such as 116 and 164. Membership
    /// therefore says a station is known, not that it is operating; IsOperatingAt answers that for
    /// a given day.
    /// </summary>
    public static System.Collections.Generic.IReadOnlySet<int> StationIds { get; } =
        Periods.Keys.ToFrozenSet();

    /// <summary>Whether the station was operating on the given day (UTC).</summary>
    public static bool IsOperatingAt(int station, System.DateOnly day) =>
        Periods.TryGetValue(station, out var ps) &&
        ps.Any(p => p.Item1 <= day && (p.Item2 is null || day <= p.Item2.Value));
}
