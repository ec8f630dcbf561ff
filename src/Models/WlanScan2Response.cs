/*
 * XmlSerializer mapping for the reply to a wireless network scan. The root element carries schema
 * attributes and a Success element; Success holds GetNetsSuccess, which holds one Net element per
 * network found. Each network gives its SSID in raw and ASCII form, BSSID, frequency, mode,
 * received signal, optional bitrate, a list of security entries with key management and ciphers,
 * and optional WPS methods. Reaching the networks means following Success, then ScanSuccess, then
 * Nets, and each step can be null when its element is absent.
 */
namespace JalveRen.Models
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    [XmlRootAttribute("WlanScan2Response", Namespace = "http://www.axis.com/vapix/http_cgi/wlanscan2")]
    public class WlanScan2Response
    {
        /// <summary>
        /// Bound to the XML Schema instance namespace, so it reads the xsi:schemaLocation attribute
        /// on the root element.
        /// </summary>
        [XmlAttribute("schemaLocation", Namespace = "http://www.w3.org/2001/XMLSchema-instance")]
        public string SchemaLocation
        {
            get;
            set;
        }

        /// <summary>
        /// The empty namespace binds the unqualified SchemaVersion attribute rather than a
        /// namespaced one.
        /// </summary>
        [XmlAttribute("SchemaVersion", Namespace = "")]
        public string SchemaVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Null after reading a reply that has no Success element, so check it before walking down
        /// to the networks.
        /// </summary>
        [XmlElement("Success")]
        public WlanScan2Response.StatusSuccess Success
        {
            get;
            set;
        }

        public class StatusSuccess
        {
            [XmlElement("GetNetsSuccess")]
            public WlanScan2Response.ScanSuccess ScanSuccess
            {
                get;
                set;
            }
        }

        public class ScanSuccess
        {
            /// <summary>
            /// XmlElement on a list maps each repeated Net sibling to one entry, with no wrapper
            /// element around them.
            /// </summary>
            [XmlElement("Net")]
            public List<WlanScan2Response.WlanNet> Nets
            {
                get;
                set;
            }
        }

        public class WlanNet
        {
            [XmlElement("SSID")]
            public WlanScan2Response.WlanSSID SSID
            {
                get;
                set;
            }

            [XmlElement("BSSID")]
            public string BSSID
            {
                get;
                set;
            }

            [XmlElement("Frequency")]
            public long Frequency
            {
                get;
                set;
            }

            [XmlElement("Mode")]
            public string Mode
            {
                get;
                set;
            }

            /// <summary>
            /// Signal strength sits one level down, inside a dBm child element, and is read as an
            /// int.
            /// </summary>
            [XmlElement("SignalRX")]
            public WlanScan2Response.WlanSignalRX SignalRX
            {
                get;
                set;
            }

            /// <summary>
            /// IsNullable lets an element marked xsi:nil read as null; with no Bitrate element at
            /// all the nullable default of null also stays.
            /// </summary>
            [XmlElement("Bitrate", IsNullable = true)]
            public long? Bitrate
            {
                get;
                set;
            }

            /// <summary>
            /// One entry per repeated Security element, so a single network can list several key
            /// management and cipher combinations.
            /// </summary>
            [XmlElement("Security")]
            public List<WlanScan2Response.WlanSecurity> Securities
            {
                get;
                set;
            }

            /// <summary>
            /// Null when the WPS element is missing or nil; otherwise Methods holds the text of
            /// each Method child.
            /// </summary>
            [XmlElement("WPS", IsNullable = true)]
            public WlanScan2Response.WlanWps WPS
            {
                get;
                set;
            }
        }

        public class WlanSSID
        {
            /// <summary>
            /// Raw and ASCII are both kept exactly as strings; no conversion between the two forms
            /// is done here.
            /// </summary>
            [XmlElement("Raw")]
            public string Raw
            {
                get;
                set;
            }

            [XmlElement("ASCII")]
            public string ASCII
            {
                get;
                set;
            }
        }

        public class WlanSignalRX
        {
            /// <summary>
            /// The XML element name is matched exactly, including the lower-case d in dBm.
            /// </summary>
            [XmlElement("dBm")]
            public int DBm
            {
                get;
                set;
            }
        }

        public class WlanSecurity
        {
            [XmlElement("AKM")]
            public WlanScan2Response.WlanAKM AKM
            {
                get;
                set;
            }

            [XmlElement("GroupCipher")]
            public string GroupCipher
            {
                get;
                set;
            }

            [XmlElement("PairwiseCipher")]
            public string PairwiseCipher
            {
                get;
                set;
            }
        }

        public class WlanWps
        {
            [XmlElement("Method")]
            public List<string> Methods
            {
                get;
                set;
            }
        }

        public class WlanAKM
        {
            [XmlElement("Id")]
            public string ID
            {
                get;
                set;
            }

            [XmlElement("Description")]
            public string Description
            {
                get;
                set;
            }
        }
    }
}
