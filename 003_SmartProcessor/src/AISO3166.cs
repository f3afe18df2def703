/*
 * Builds the ISO 3166-1 country list from one packed constant in which each entry is a two-letter
 * code, a colon and a name, and entries are separated by '|'. GetCollection parses that text on
 * every call and returns a new list with a blank country first. Because each call builds its own
 * list, a caller can change what it gets back without affecting later calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace SmartProcessor
{
    /// <summary>
    /// ISO 3166-1 countries (alpha-2 code and short English name), as used for the SAF-T country
    /// fields.
    /// </summary>
    public class AISO3166
    {
        /// <summary>
        /// One country as returned by GetCollection. Both properties are plain strings set once
        /// when the entry is parsed, and the parser does not check them.
        /// </summary>
        public class ISO3166Country
        {
            /// <summary>
            /// Taken from the first two characters of an entry, so "PT:Portugal" gives "PT". The
            /// leading blank entry has an empty code.
            /// </summary>
            public string Alpha2 { get; set; }
            /// <summary>
            /// Everything after index 3 of the entry, so a name may contain commas, apostrophes or
            /// accented letters, as in "Congo, Democratic Republic of the".
            /// </summary>
            public string Name { get; set; }
        }

        /// <summary>
        /// Entries must keep the exact layout of two code letters, a colon, then the name, because
        /// the parser cuts by position and does not search for the colon. No name may contain '|',
        /// which separates entries. A trailing '|' would produce an empty entry, and Substring(0,
        /// 2) throws on it.
        /// </summary>
        private const string strPaises =
            "AD:Andorra|AE:United Arab Emirates|AF:Afghanistan|AG:Antigua and Barbuda|AI:Anguilla|AL:Albania|AM:Armenia|AO:Angola|AQ:Antarctica|AR:Argentina|" +
            "AS:American Samoa|AT:Austria|AU:Australia|AW:Aruba|AX:Åland Islands|AZ:Azerbaijan|BA:Bosnia and Herzegovina|BB:Barbados|BD:Bangladesh|BE:Belgium|" +
            "BF:Burkina Faso|BG:Bulgaria|BH:Bahrain|BI:Burundi|BJ:Benin|BL:Saint Barthélemy|BM:Bermuda|BN:Brunei Darussalam|BO:Bolivia|BQ:Bonaire, Sint Eustatius and Saba|" +
            "BR:Brazil|BS:Bahamas|BT:Bhutan|BV:Bouvet Island|BW:Botswana|BY:Belarus|BZ:Belize|CA:Canada|CC:Cocos (Keeling) Islands|CD:Congo, Democratic Republic of the|" +
            "CF:Central African Republic|CG:Congo|CH:Switzerland|CI:Côte d'Ivoire|CK:Cook Islands|CL:Chile|CM:Cameroon|CN:China|CO:Colombia|CR:Costa Rica|" +
            "CU:Cuba|CV:Cabo Verde|CW:Curaçao|CX:Christmas Island|CY:Cyprus|CZ:Czechia|DE:Germany|DJ:Djibouti|DK:Denmark|DM:Dominica|" +
            "DO:Dominican Republic|DZ:Algeria|EC:Ecuador|EE:Estonia|EG:Egypt|EH:Western Sahara|ER:Eritrea|ES:Spain|ET:Ethiopia|FI:Finland|" +
            "FJ:Fiji|FK:Falkland Islands (Malvinas)|FM:Micronesia|FO:Faroe Islands|FR:France|GA:Gabon|GB:United Kingdom|GD:Grenada|GE:Georgia|GF:French Guiana|" +
            "GG:Guernsey|GH:Ghana|GI:Gibraltar|GL:Greenland|GM:Gambia|GN:Guinea|GP:Guadeloupe|GQ:Equatorial Guinea|GR:Greece|GS:South Georgia and the South Sandwich Islands|" +
            "GT:Guatemala|GU:Guam|GW:Guinea-Bissau|GY:Guyana|HK:Hong Kong|HM:Heard Island and McDonald Islands|HN:Honduras|HR:Croatia|HT:Haiti|HU:Hungary|" +
            "ID:Indonesia|IE:Ireland|IL:Israel|IM:Isle of Man|IN:India|IO:British Indian Ocean Territory|IQ:Iraq|IR:Iran|IS:Iceland|IT:Italy|" +
            "JE:Jersey|JM:Jamaica|JO:Jordan|JP:Japan|KE:Kenya|KG:Kyrgyzstan|KH:Cambodia|KI:Kiribati|KM:Comoros|KN:Saint Kitts and Nevis|" +
            "KP:Korea, Democratic People's Republic of|KR:Korea, Republic of|KW:Kuwait|KY:Cayman Islands|KZ:Kazakhstan|LA:Lao People's Democratic Republic|LB:Lebanon|LC:Saint Lucia|LI:Liechtenstein|LK:Sri Lanka|" +
            "LR:Liberia|LS:Lesotho|LT:Lithuania|LU:Luxembourg|LV:Latvia|LY:Libya|MA:Morocco|MC:Monaco|MD:Moldova|ME:Montenegro|" +
            "MF:Saint Martin (French part)|MG:Madagascar|MH:Marshall Islands|MK:North Macedonia|ML:Mali|MM:Myanmar|MN:Mongolia|MO:Macao|MP:Northern Mariana Islands|MQ:Martinique|" +
            "MR:Mauritania|MS:Montserrat|MT:Malta|MU:Mauritius|MV:Maldives|MW:Malawi|MX:Mexico|MY:Malaysia|MZ:Mozambique|NA:Namibia|" +
            "NC:New Caledonia|NE:Niger|NF:Norfolk Island|NG:Nigeria|NI:Nicaragua|NL:Netherlands|NO:Norway|NP:Nepal|NR:Nauru|NU:Niue|" +
            "NZ:New Zealand|OM:Oman|PA:Panama|PE:Peru|PF:French Polynesia|PG:Papua New Guinea|PH:Philippines|PK:Pakistan|PL:Poland|PM:Saint Pierre and Miquelon|" +
            "PN:Pitcairn|PR:Puerto Rico|PS:Palestine, State of|PT:Portugal|PW:Palau|PY:Paraguay|QA:Qatar|RE:Réunion|RO:Romania|RS:Serbia|" +
            "RU:Russian Federation|RW:Rwanda|SA:Saudi Arabia|SB:Solomon Islands|SC:Seychelles|SD:Sudan|SE:Sweden|SG:Singapore|SH:Saint Helena, Ascension and Tristan da Cunha|SI:Slovenia|" +
            "SJ:Svalbard and Jan Mayen|SK:Slovakia|SL:Sierra Leone|SM:San Marino|SN:Senegal|SO:Somalia|SR:Suriname|SS:South Sudan|ST:Sao Tome and Principe|SV:El Salvador|" +
            "SX:Sint Maarten (Dutch part)|SY:Syrian Arab Republic|SZ:Eswatini|TC:Turks and Caicos Islands|TD:Chad|TF:French Southern Territories|TG:Togo|TH:Thailand|TJ:Tajikistan|TK:Tokelau|" +
            "TL:Timor-Leste|TM:Turkmenistan|TN:Tunisia|TO:Tonga|TR:Türkiye|TT:Trinidad and Tobago|TV:Tuvalu|TW:Taiwan|TZ:Tanzania|UA:Ukraine|" +
            "UG:Uganda|UM:United States Minor Outlying Islands|US:United States of America|UY:Uruguay|UZ:Uzbekistan|VA:Holy See|VC:Saint Vincent and the Grenadines|VE:Venezuela|VG:Virgin Islands (British)|VI:Virgin Islands (U.S.)|" +
            "VN:Viet Nam|VU:Vanuatu|WF:Wallis and Futuna|WS:Samoa|YE:Yemen|YT:Mayotte|ZA:South Africa|ZM:Zambia|ZW:Zimbabwe";

        /// <summary>
        /// The countries, after a blank entry (Alpha2 and Name ""): a customer or tax region with
        /// no country finds it, and the SAF-T QR code then falls back to PT.
        /// </summary>
        public static List<ISO3166Country> GetCollection()
        {
            // The 249 entries of the constant, plus the blank one at index 0, give 250 items in
            // the constant's order. Each entry is cut with Substring(0, 2) for the code and
            // Substring(3) for the name.
            return new[] { new ISO3166Country { Alpha2 = "", Name = "" } }.Concat(strPaises.Split('|').Select(x => new ISO3166Country { Alpha2 = x.Substring(0, 2), Name = x.Substring(3) })).ToList();
        }
    }
}
