/*
 * Describes a JSON reply that carries a status code, a message and SMS data. Each DataMember
 * attribute has no Name, so a data-contract serializer maps each property by its own name, and
 * renaming a property changes the JSON key it matches.
 */
using System.Runtime.Serialization.Json;
using System.Management;
using TDCSLib;

namespace RentaRo
{
    [System.Runtime.Serialization.DataContractAttribute()]
    public class Fcs_CreateSmsResponse
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string status_code { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string message { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string sms_data { get; set; }
    }

}
