using System.Runtime.Serialization;

namespace SL.Model
{
    /// <summary>
    /// Format Type: Json or XML
    /// </summary>
    [DataContract]
    public enum FormatType
    {
        /// <summary>
        /// Enum "1" is the XML format. 
        /// To be  <see cref="EnumMemberAttribute"/> Used for value representation of the enum (prevents data after deployment from becoming inaccessible if enumeration constants are renamed 
        /// </summary>
        [EnumMember(Value = "1")]
        XML = 1,

        /// <summary>
        /// Enum "2" is the JSON format.
        /// To be  <see cref="EnumMemberAttribute"/> Used for value representation of the enum (prevents data after deployment from becoming inaccessible if enumeration constants are renamed 
        /// </summary>
        [EnumMember(Value = "2")]
        Json = 2
    }
}
