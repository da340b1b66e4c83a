/*
 * Describes a service by name, URL, method and format for data-contract serialization.
 */
using SL.Model;
using System;
using System.Runtime.Serialization;

namespace SL.Model
{
    [DataContract]
    [KnownType(typeof(FormatType))]
    public class ServiceDetails
    {
        [DataMember]
        public String Name { get; set; }
        [DataMember]
        public String URL { get; set; }
        [DataMember]
        public String Method { get; set; }
        [DataMember]
        public FormatType Format { get; set; }

        /// <summary>
        /// Not marked as a DataMember, so the data-contract serializer skips it.
        /// </summary>
        public ServiceAction ServiceAction { get; set; }
    }
}
