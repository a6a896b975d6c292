/*
 * Serializable data contract for one biometric sample: a type tag defaulting to "FMR", the Nfiq
 * and Na strings, and the sample data as a string. Each value is exposed through a plain get/set
 * property.
 */
namespace MIScanClient
{
    using System.Xml.Serialization;
    using System.Runtime.Serialization;

    [DataContract()]
    public class Biometric 
    {
        [DataMember()]
        public string BioType
        {
            get { return _BioType; }
            set { _BioType = value; }
        }

        [DataMember()]
        public string Nfiq
        {
            get { return _Nfiq; }
            set { _Nfiq = value; }
        }


        [DataMember()]
        public string Na
        {
            get { return _Na; }
            set { _Na = value; }
        }

        [DataMember()]
        public string BiometricData
        {
            get { return _BiometricData; }
            set { _BiometricData = value; }
        }

        /// <summary>
        /// These defaults apply to every new instance. Nfiq and Na start empty, and the data stays
        /// null until a caller sets it, so a serialized but unfilled sample carries a null data
        /// member.
        /// </summary>
        string _BioType = "FMR";
        string _BiometricData = null; 
        string _Nfiq = "";
        string _Na = "";

    }
}
