/*
 * Describes a JSON reply that carries a status code, a message, script data and a script version.
 * The DataMember attributes name nothing, so each JSON key must match its property name exactly.
 */
using System.Runtime.Serialization.Json;
using System.Management;
using TDCSLib;

namespace RentaRo
{
    [System.Runtime.Serialization.DataContractAttribute()]
    public class Fcs_GetScriptResponse
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string status_code { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string message { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string script_data { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string script_version { get; set; }
    }

}
