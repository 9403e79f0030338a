/*
 * Holds four text lines carried by Employee. The plain properties keep whatever was set. The
 * Legacy twins that XmlSerializer writes cut Header to 10 characters and each Line to 12, and turn
 * null into an empty string. Reading XML goes through the same setters, which store the text
 * untruncated.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("TextInfo")]
    public class TextInfo
    {
        [XmlIgnore]
        public string Header { get; set; }
        [XmlElement("Header")]
        public string LegacyHeader
        {
            get
            {
                // Null or empty yields an empty string, so the element is always written and never
                // omitted.
                string result = string.Empty;
                if (!string.IsNullOrEmpty(Header))
                {
                    // A 14-character header such as ABCDEFGHIJKLMN becomes ABCDEFGHIJ. Length is
                    // counted in UTF-16 chars.
                    result = Header.Length > 10 ? Header.Substring(0, 10) : Header;
                }
                return result;
            }
            set => Header = value;
        }

        [XmlIgnore]
        public string Line1 { get; set; }
        [XmlElement("Line1")]
        public string LegacyLine1
        {
            get
            {
                string result = string.Empty;
                if (!string.IsNullOrEmpty(Line1))
                {
                    // Same rule with a 12-character limit, shared by Line2 and Line3.
                    result = Line1.Length > 12 ? Line1.Substring(0, 12) : Line1;
                }
                return result;
            }
            set => Line1 = value;
        }

        [XmlIgnore]
        public string Line2 { get; set; }
        [XmlElement("Line2")]
        public string LegacyLine2
        {
            get
            {
                string result = string.Empty;
                if (!string.IsNullOrEmpty(Line2))
                {
                    result = Line2.Length > 12 ? Line2.Substring(0, 12) : Line2;
                }
                return result;
            }
            set => Line2 = value;
        }

        [XmlIgnore]
        public string Line3 { get; set; }
        [XmlElement("Line3")]
        public string LegacyLine3
        {
            get
            {
                string result = string.Empty;
                if (!string.IsNullOrEmpty(Line3))
                {
                    result = Line3.Length > 12 ? Line3.Substring(0, 12) : Line3;
                }
                return result;
            }
            set => Line3 = value;
        }
    }
}
