/*
 * Holds a fixed table of ISO 4217 currencies and resolves a code string to one shared entry.
 * Static initialization first builds the list, then indexes it into two dictionaries: one keyed by
 * the three-letter code and one by the three-digit numeric code. Parse and TryParse look in the
 * alphabetic dictionary first and fall back to the numeric one, so both forms of a code lead to
 * the same instance. Lookups are exact string matches with no trimming, padding or case folding,
 * so the caller must supply the code exactly as the table holds it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Callevan.Pos.Bridge.Utility
{
    /// <summary>
    /// Description of a currency as stated in ISO 4217
    /// </summary>
    internal class Iso4217Currency
    {
        /// <summary>
        /// Currency name as written in the table. It is not a dictionary key, so its spelling has
        /// no effect on lookups.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Numeric code kept as a three-character string with leading zeros, e.g. "008" for ALL. It
        /// must be looked up as "008", not as "8" or as an integer.
        /// </summary>
        public string Num3 { get; }
        /// <summary>
        /// Upper-case three-letter code and the key of CurrencyByAlpha3, so a lookup of "USD"
        /// succeeds while "usd" returns no match.
        /// </summary>
        public string Alpha3 { get; }
        /// <summary>
        /// Only one country is stored per currency even where a currency serves several; for
        /// example, EUR carries SPAIN and USD carries VIRGIN ISLANDS (U.S.). Do not read it as the
        /// currency's only or main user.
        /// </summary>
        public string Country { get; }
        /// <summary>
        /// Number of decimal places in the minor unit, per ISO 4217: 2 for USD, 0 for JPY, 3 for
        /// KWD and 4 for CLF. So 12.34 USD is 1234 minor units, 1.234 KWD is 1234 minor units, and
        /// 12 JPY is just 12.
        /// </summary>
        public int Exponent { get; }

        /// <summary>
        /// Argument order is alpha3, name, num3, country, exponent, which differs from the property
        /// order above. Every table entry depends on this order, and because four of the parameters
        /// are strings, swapping two of them would still compile but corrupt the data.
        /// </summary>
        public Iso4217Currency(string alpha3, string name, string num3, string country, int exponent)
        {
            // The properties are get-only and assigned only here, so each entry is fixed once
            // built and the same instance can be handed to every caller.
            Name = name;
            Alpha3 = alpha3;
            Num3 = num3;
            Country = country;
            Exponent = exponent;
        }

        /// <summary>
        /// Returns the shared entry for a three-letter or three-digit code, or null when neither
        /// dictionary holds it, so callers must check the result. For example, Parse("840") and
        /// Parse("USD") both return the US Dollar entry, while Parse(" USD") and Parse("usd")
        /// return null. A null argument makes ContainsKey throw ArgumentNullException instead of
        /// returning null.
        /// </summary>
        public static Iso4217Currency Parse(string currencyCode)
        {
            // The alphabetic dictionary is tried first, so if a string were ever a key in both
            // dictionaries, the alphabetic entry would win. Tracing "840": it is not an Alpha3
            // key, so the numeric lookup returns USD.
            return CurrencyByAlpha3.ContainsKey(currencyCode) 
                        ? CurrencyByAlpha3[currencyCode] 
                        : CurrencyByNum3.ContainsKey(currencyCode) 
                           ? CurrencyByNum3[currencyCode] 
                           : null;
        }

        /// <summary>
        /// Uses the same lookup order as Parse but reports success through the return value; for
        /// example, TryParse("XYZ", out c) returns false and leaves c null. It still throws
        /// ArgumentNullException for a null code, because ContainsKey rejects null keys.
        /// </summary>
        public static bool TryParse(string currencyCode, out Iso4217Currency currency)
        {
            // A hit here returns at once, so the numeric dictionary is not consulted for a code
            // found as an alphabetic key.
            if (CurrencyByAlpha3.ContainsKey(currencyCode))
            {
                currency = CurrencyByAlpha3[currencyCode];
                return true;
            }

            // Reached only when the code is not a three-letter key; for example, "978" resolves
            // here to the EUR entry.
            if (CurrencyByNum3.ContainsKey(currencyCode))
            {
                currency = CurrencyByNum3[currencyCode];
                return true;
            }
            // The out parameter must be assigned on every path, so a miss sets it to null before
            // returning false.
            currency = null;
            return false;
        }

        /// <summary>
        /// Source data for both dictionaries. It must stay declared above CurrencyByAlpha3 and
        /// CurrencyByNum3, because static initializers run in textual order; moved below them, it
        /// would still be null when ToDictionary runs. Every Alpha3 and every Num3 must be unique,
        /// since ToDictionary throws on a duplicate key. Either failure surfaces as a
        /// TypeInitializationException, which makes the whole type unusable for the life of the
        /// process.
        /// </summary>
        private static readonly List<Iso4217Currency> CurrencyList = new List<Iso4217Currency>
        {
            new Iso4217Currency("AED", "UAE Dirham", "784", "UNITED ARAB EMIRATES", 2),
            new Iso4217Currency("AFN", "Afghani", "971", "AFGHANISTAN", 2),
            new Iso4217Currency("ALL", "Lek", "008", "AL BANIA", 2),
            new Iso4217Currency("AMD", "Armenian Dram", "051", "ARMENIA", 2),
            new Iso4217Currency("ANG", "Netherlands Antillean Guilder", "532", "SINT MAARTEN (DUTCH PART)", 2),
            new Iso4217Currency("AOA", "Kwanza", "973", "ANGOLA", 2),
            new Iso4217Currency("ARS", "Argentine Peso", "032", "ARGENTINA", 2),
            new Iso4217Currency("AUD", "Australian Dollar ", "036", "TUVALU", 2),
            new Iso4217Currency("AWG", "Aruban Florin", "533", "ARUBA", 2),
            new Iso4217Currency("AZN", "Azerbaijanian Manat", "944", "AZERBAIJAN", 2),
            new Iso4217Currency("BAM", "Convertible Mark", "977", "BOSNIA AND HERZEGOVINA", 2),
            new Iso4217Currency("BBD", "Barbados Dollar", "052", "BARBADOS", 2),
            new Iso4217Currency("BDT", "Taka", "050", "BANGLADESH", 2),
            new Iso4217Currency("BGN", "Bulgarian Lev", "975", "BULGARIA ", 2),
            new Iso4217Currency("BHD", "Bahraini Dinar", "048", "BAHRAIN", 3),
            new Iso4217Currency("BIF", "Burundi Franc", "108", "BURUNDI", 0),
            new Iso4217Currency("BMD", "Bermudian Dollar", "060", "BERMUDA", 2),
            new Iso4217Currency("BND", "Brunei Dollar", "096", "BRUNEI DARUSSALAM", 2),
            new Iso4217Currency("BOB", "Boliviano", "068", "BOLIVIA, PLURINATIONAL STATE OF", 2),
            new Iso4217Currency("BOV", "Mvdol", "984", "BOLIVIA, PLURINATIONAL STATE OF", 2),
            new Iso4217Currency("BRL", "Brazilian Real", "986", "BRAZIL", 2),
            new Iso4217Currency("BSD", "Bahamian Dollar", "044", "BAHAMAS", 2),
            new Iso4217Currency("BTN", "Ngultrum", "064", "BHUTAN", 2),
            new Iso4217Currency("BWP", "Pula", "072", "BOTSWANA", 2),
            new Iso4217Currency("BYR", "Belarussian Ruble", "974", "BELARUS", 0),
            new Iso4217Currency("BZD", "Belize Dollar", "084", "BELIZE", 2),
            new Iso4217Currency("CAD", "Canadian Dollar", "124", "CANADA", 2),
            new Iso4217Currency("CDF", "Congolese Franc", "976", "CONGO, DEMOCRATIC REPUBLIC OF THE ", 2),
            new Iso4217Currency("CHE", "WIR Euro", "947", "SWITZERLAND", 2),
            new Iso4217Currency("CHF", "Swiss Franc", "756", "SWITZERLAND", 2),
            new Iso4217Currency("CHW", "WIR Franc", "948", "SWITZERLAND", 2),
            new Iso4217Currency("CLF", "Unidad de Fomento", "990", "CHILE", 4),
            new Iso4217Currency("CLP", "Chilean Peso", "152", "CHILE", 0),
            new Iso4217Currency("CNY", "Yuan Renminbi", "156", "CHINA", 2),
            new Iso4217Currency("COP", "Colombian Peso", "170", "COLOMBIA", 2),
            new Iso4217Currency("COU", "Unidad de Valor Real", "970", "COLOMBIA", 2),
            new Iso4217Currency("CRC", "Costa Rican Colon", "188", "COSTA RICA", 2),
            new Iso4217Currency("CUC", "Peso Convertible", "931", "CUBA", 2),
            new Iso4217Currency("CUP", "Cuban Peso", "192", "CUBA", 2),
            new Iso4217Currency("CVE", "Cabo Verde Escudo", "132", "CABO VERDE", 2),
            new Iso4217Currency("CZK", "Czec h Koruna", "203", "CZECH REPUBLIC", 2),
            new Iso4217Currency("DJF", "Djibouti Franc", "262", "DJIBOUTI", 0),
            new Iso4217Currency("DKK", "Danish Krone", "208", "GREENLAND", 2),
            new Iso4217Currency("DOP", "Dominican Peso", "214", "DOMINICAN REPUBLIC", 2),
            new Iso4217Currency("DZD", "Algerian Dinar", "012", "ALGERIA", 2),
            new Iso4217Currency("EGP", "Eg yptian Pound", "818", "EGYPT", 2),
            new Iso4217Currency("ERN", "Nakfa", "232", "ERITREA ", 2),
            new Iso4217Currency("ETB", "Ethiopian Birr", "230", "ETHIOPIA", 2),
            new Iso4217Currency("EUR", "Euro", "978", "SPAIN", 2),
            new Iso4217Currency("FJD", "Fiji Dollar", "242", "FIJI", 2),
            new Iso4217Currency("FKP", "Falkland Islands Pound", "238", "FALKLAND ISLANDS (MALVINAS)", 2),
            new Iso4217Currency("GBP", "Pound Sterling", "826", "UNITED KINGDOM", 2),
            new Iso4217Currency("GEL", "Lari", "981", "GEORGIA", 2),
            new Iso4217Currency("GHS", "Ghana Cedi", "936", "GHANA", 2),
            new Iso4217Currency("GIP", "Gibraltar Pound", "292", "GIBRALTAR", 2),
            new Iso4217Currency("GMD", "Dalasi", "270", "GAMBIA", 2),
            new Iso4217Currency("GNF", "Guinea Franc", "324", "GUINEA", 0),
            new Iso4217Currency("GTQ", "Quetzal", "320", "GUATEMALA", 2),
            new Iso4217Currency("GYD", "Guyana Dollar", "328", "GUYANA", 2),
            new Iso4217Currency("HKD", "Hong Kong Dollar", "344", "HONG KONG", 2),
            new Iso4217Currency("HNL", "Lempira", "340", "HONDURAS", 2),
            new Iso4217Currency("HRK", "Croatian Kuna ", "191", "CROATIA", 2),
            new Iso4217Currency("HTG", "Gourde", "332", "HAITI", 2),
            new Iso4217Currency("HUF", "Forint", "348", "HUNGARY", 2),
            new Iso4217Currency("IDR", "Rupiah", "360", "INDONESIA", 2),
            new Iso4217Currency("ILS", "New Israeli Sheqel", "376", "ISRAEL", 2),
            new Iso4217Currency("INR", "Indian Rupee", "356", "INDIA", 2),
            new Iso4217Currency("IQD", "Iraqi Dinar", "368", "IRAQ", 3),
            new Iso4217Currency("IRR", "Iranian Rial", "364", "IRAN, ISLAMIC REPUBLIC OF", 2),
            new Iso4217Currency("ISK", "Iceland Krona", "352", "ICELAND", 0),
            new Iso4217Currency("JMD", "Jamaican Dollar", "388", "JAMAICA", 2),
            new Iso4217Currency("JOD", "Jordanian Dinar", "400", "JORDAN", 3),
            new Iso4217Currency("JPY", "Yen", "392", "JAPAN", 0),
            new Iso4217Currency("KES", "Kenyan Shilling", "404", "KENYA", 2),
            new Iso4217Currency("KGS", "Som", "417", "KYRGYZSTAN", 2),
            new Iso4217Currency("KHR", "Riel", "116", "CAMBODIA", 2),
            new Iso4217Currency("KMF", "Comoro Franc", "174", "COMOROS", 0),
            new Iso4217Currency("KPW", "North Korean Won", "408", "KOREA, DEMOCRATIC PEOPLE'S REPUBLIC OF", 2),
            new Iso4217Currency("KRW", "Won", "410", "KOREA, REPUBLIC OF", 0),
            new Iso4217Currency("KWD", "Kuwaiti Dinar", "414", "KUWAIT", 3),
            new Iso4217Currency("KYD", "Cayman Islands Dollar", "136", "CAYMAN ISLANDS", 2),
            new Iso4217Currency("KZT", "Tenge", "398", "KAZAKHSTAN", 2),
            new Iso4217Currency("LAK", "Kip", "418", "LAO PEOPLE'S DEMOCRATIC REPUBLIC", 2),
            new Iso4217Currency("LBP", "Lebanese Pound", "422", "LEBANON", 2),
            new Iso4217Currency("LKR", "Sri Lanka Rupee", "144", "SRI LANKA", 2),
            new Iso4217Currency("LRD", "Liberian Dollar", "430", "LIBERIA", 2),
            new Iso4217Currency("LSL", "Loti", "426", "LESOTHO", 2),
            new Iso4217Currency("LTL", "Lithuanian Litas", "440", "LITHUANIA", 2),
            new Iso4217Currency("LYD", "Libyan Dinar", "434", "LIBYA", 3),
            new Iso4217Currency("MAD", "Moroccan Dirham", "504", "WESTERN SAHARA", 2),
            new Iso4217Currency("MDL", "Moldovan Leu", "498", "MOLDOVA, REPUBLIC OF", 2),
            new Iso4217Currency("MGA", "Malaga sy Ariary", "969", "MADAGASCAR", 2),
            new Iso4217Currency("MKD", "Denar", "807", "MACEDONIA, THE FORMER YUGOSLAV REPUBLIC OF", 2),
            new Iso4217Currency("MMK", "Kyat", "104", "MYANMAR", 2),
            new Iso4217Currency("MNT", "Tugrik", "496", "MONGOLIA", 2),
            new Iso4217Currency("MOP", "Pataca", "446", "MACAO", 2),
            new Iso4217Currency("MRO", "Ouguiya", "478", "MAURITANIA", 2),
            new Iso4217Currency("MUR", "Mauritius Rupee", "480", "MAURITIUS", 2),
            new Iso4217Currency("MVR", "Rufiyaa", "462", "MALDIVES", 2),
            new Iso4217Currency("MWK", "Kw acha", "454", "MALAWI", 2),
            new Iso4217Currency("MXN", "Mexican Peso", "484", "MEXICO", 2),
            new Iso4217Currency("MXV", "Mexican Unidad de Inversion (UDI)", "979", "MEXICO", 2),
            new Iso4217Currency("MYR", "Malaysian Ringgit", "458", "MALAYSIA", 2),
            new Iso4217Currency("MZN", "Mozambique Metical", "943", "MOZAMBIQUE", 2),
            new Iso4217Currency("NAD", "Namibia Dollar", "516", "NAMIBIA", 2),
            new Iso4217Currency("NGN", "Naira", "566", "NIGERIA", 2),
            new Iso4217Currency("NIO", "Cordoba Oro", "558", "NICARAGUA", 2),
            new Iso4217Currency("NOK", "Norwegian Krone", "578", "SVALBARD AND JAN MAYEN", 2),
            new Iso4217Currency("NPR", "Nepalese Rupee", "524", "NEPAL", 2),
            new Iso4217Currency("NZD", "New Zealand Dollar", "554", "TOKELAU", 2),
            new Iso4217Currency("OMR", "Rial Omani", "512", "OMAN", 3),
            new Iso4217Currency("PAB", "Balboa", "590", "PANAMA", 2),
            new Iso4217Currency("PEN", "Nuevo Sol", "604", "PERU", 2),
            new Iso4217Currency("PGK", "Kina", "598", "PAPUA NEW GUINEA", 2),
            new Iso4217Currency("PHP", "Philippine Peso", "608", "PHILIPPINES", 2),
            new Iso4217Currency("PKR", "Pakistan Rupee", "586", "PAKISTAN", 2),
            new Iso4217Currency("PLN", "Zloty", "985", "POLAND", 2),
            new Iso4217Currency("PYG", "Guarani", "600", "PARAGUAY", 0),
            new Iso4217Currency("QAR", "Qatari Rial", "634", "QATAR", 2),
            new Iso4217Currency("RON", "New Romanian Leu", "946", "ROMANIA", 2),
            new Iso4217Currency("RSD", "Serbian Dinar", "941", "SERBIA", 2),
            new Iso4217Currency("RUB", "Russian Ruble", "643", "RUSSIAN FEDERATION", 2),
            new Iso4217Currency("RWF", "Rwanda Franc", "646", "RWANDA", 0),
            new Iso4217Currency("SAR", "Saudi Riyal", "682", "SAUDI ARABIA", 2),
            new Iso4217Currency("SBD", "Sol omon Islands Dollar", "090", "SOLOMON ISLANDS", 2),
            new Iso4217Currency("SCR", "Seyche lles Rupee", "690", "SEYCHELLES", 2),
            new Iso4217Currency("SDG", "Sudanese Pound", "938", "SUDAN", 2),
            new Iso4217Currency("SEK", "Swedish Krona", "752", "SWEDEN", 2),
            new Iso4217Currency("SGD", "Singapore Dollar", "702", "SINGAPORE", 2),
            new Iso4217Currency("SHP", "Saint Helena Pound", "654", "SAINT HELENA, ASCENSION AND TRISTAN DA CUNHA", 2),
            new Iso4217Currency("SLL", "Leone", "694", "SIERRA LEONE", 2),
            new Iso4217Currency("SOS", "Somali Shilling", "706", "SOMALIA", 2),
            new Iso4217Currency("SRD", "Surinam Dollar", "968", "SURINAME", 2),
            new Iso4217Currency("SSP", "South Sudanese Pound", "728", "SOUTH SUDAN", 2),
            new Iso4217Currency("STD", "Dobra", "678", "SAO TOME AND PRINCIPE", 2),
            new Iso4217Currency("SVC", "El Salvador Colon", "222", "EL SALVADOR", 2),
            new Iso4217Currency("SYP", "Syrian Pound", "760", "SYRIAN ARAB REPUBLIC", 2),
            new Iso4217Currency("SZL", "Lilangeni", "748", "SWAZILAND", 2),
            new Iso4217Currency("THB", "Baht", "764", "THAILAND", 2),
            new Iso4217Currency("TJS", "Somoni", "972", "TAJIKISTAN", 2),
            new Iso4217Currency("TMT", "Turkmenistan New Manat", "934", "TURKMENISTAN", 2),
            new Iso4217Currency("TND", "Tunisian Dinar", "788", "TUNISIA", 3),
            new Iso4217Currency("TOP", "Pa'anga", "776", "TONGA", 2),
            new Iso4217Currency("TRY", "Turkish Lira", "949", "TURKEY", 2),
            new Iso4217Currency("TTD", "Trinidad and Tobago Dollar", "780", "TRINIDAD AND TOBAGO", 2),
            new Iso4217Currency("TWD", "New Taiwan Dollar", "901", "TAIWAN, PROVINCE OF CHINA", 2),
            new Iso4217Currency("TZS", "Tanzanian Shilling", "834", "TANZANIA, UNITED REPUBLIC OF", 2),
            new Iso4217Currency("UAH", "Hryvnia", "980", "UKRAINE", 2),
            new Iso4217Currency("UGX", "Uganda Shilling", "800", "UGANDA", 0),
            new Iso4217Currency("USD", "US Dollar", "840", "VIRGIN ISLANDS (U.S.)", 2),
            new Iso4217Currency("USN", "US Dollar (Next day)", "997", "UNITED STATES", 2),
            new Iso4217Currency("UYI", "Uruguay Peso en Unidades Indexadas (URUIURUI)", "940", "URUGUAY", 0),
            new Iso4217Currency("UYU", "Peso Uruguayo", "858", "URUGUAY", 2),
            new Iso4217Currency("UZS", "Uzbekistan Sum", "860", "UZBEKISTAN", 2),
            new Iso4217Currency("VEF", "Bolivar", "937", "VENEZUELA, BOLIVARIAN REPUBLIC OF", 2),
            new Iso4217Currency("VND", "Dong", "704", "VIETNAM", 0),
            new Iso4217Currency("VUV", "Vatu", "548", "VANUATU", 0),
            new Iso4217Currency("WST", "Tala", "882", "SAMOA", 2),
            new Iso4217Currency("XAF", "CFA Franc BEAC", "950", "GABON", 0),
            new Iso4217Currency("XCD", "East Caribbean Dollar", "951", "SAINT VINCENT AND THE GRENADINES", 2),
            new Iso4217Currency("XOF", "CFA Franc BCEAO", "952", "TOGO", 0),
            new Iso4217Currency("XPF", "CFP Franc", "953", "WALLIS AND FUTUNA", 0),
            new Iso4217Currency("YER", "Yemeni Rial", "886", "YEMEN", 2),
            new Iso4217Currency("ZAR", "Rand", "710", "SOUTH AFRICA", 2),
            new Iso4217Currency("ZMW", "Zambian Kwacha", "967", "ZAMBIA", 2),
            new Iso4217Currency("ZWL", "Zimbabwe Dollar", "932", "ZIMBABWE", 2)
        };

        /// <summary>
        /// Keyed by the exact Alpha3 string using the default case-sensitive comparer. The
        /// dictionary is public, mutable and shared across the process, so adding or removing an
        /// entry here changes what Parse and TryParse return for every caller.
        /// </summary>
        public static Dictionary<string, Iso4217Currency> CurrencyByAlpha3 { get; }
            = CurrencyList.ToDictionary(x => x.Alpha3, x => x);

        /// <summary>
        /// Keyed by the three-digit string, such as "036" for AUD. It holds the same instances as
        /// CurrencyByAlpha3, so a lookup through either dictionary returns the same object.
        /// </summary>
        public static Dictionary<string, Iso4217Currency> CurrencyByNum3 { get; }
            = CurrencyList.ToDictionary(x => x.Num3, x => x);
    }
}
