/*
 * JSON data contracts for the POST routes. DataContractJsonSerializer maps members by property
 * name. Every member is optional, so a missing member keeps its default: null for strings, false
 * for bool, 0 for int. MIScanRequest is read from capture and getimage bodies, and MIScanResponse
 * is what each POST route writes back.
 */
using System.Runtime.Serialization;

namespace MIScanClient
{
    [DataContract()]
    public class MIScanRequest
    {
        #region Request
        [DataMember(IsRequired = false)]
        public string Password { get; set; }

        [DataMember(IsRequired = false)]
        public string IdleTime { get; set; }

        /// <summary>
        /// Sent as text and parsed to an int in MIScanService.Capture. "5000" gives 5000, while
        /// missing or empty gives 0.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string TimeOut { get; set; }

        /// <summary>
        /// Passed on as the gallery argument of Scanner.CaptureIrisData.
        /// </summary>
        [DataMember(IsRequired = false)]
        public bool Gallery { get; set; }
        #endregion
    }

    [DataContract()]
    public class MIScanResponse
    {
        #region  "Properties"
        /// <summary>
        /// 0 on success, otherwise the scanner's or the service's error code.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int ErrorCode { get; set; }

        [DataMember(IsRequired = false)]
        public string Error { get; set; }

        /// <summary>
        /// Base64 of the BMP image bytes when a capture or image read succeeds, otherwise null.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string BitmapData { get; set; }

        [DataMember(IsRequired = false)]
        public int Quality { get; set; }
        #endregion
    }

    [DataContract()]
    public class MIScanArrayResponse
    {
        #region  "Properties"
        [DataMember(IsRequired = false)]
        public int ErrorCode { get; set; }

        [DataMember(IsRequired = false)]
        public string Error { get; set; }

        [DataMember(IsRequired = false)]
        public string QSS { get; set; }

        [DataMember(IsRequired = false)]
        public string BitmapData { get; set; }

        [DataMember(IsRequired = false)]
        public int Quality { get; set; }

        [DataMember(IsRequired = false)]
        public string ErrorInfo { get; set; }

        [DataMember(IsRequired = false)]
        public string Date { get; set; }

        [DataMember(IsRequired = false)]
        public string IsoImage { get; set; }

        [DataMember(IsRequired = false)]
        public string AnsiTemplate { get; set; }

        [DataMember(IsRequired = false)]
        public string XmlData { get; set; }

        [DataMember(IsRequired = false)]
        public string RawData { get; set; }
        #endregion
    }

    /// <summary>
    /// Has no members, so it serializes as {}.
    /// </summary>
    [DataContract()]
    public class MIScanMultiResponse
    {
    }

    
}
