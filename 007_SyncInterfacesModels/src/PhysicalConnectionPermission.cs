/*
 * Data-contract record that pairs a location identifier and file name with a connection
 * permissions string, plus an error flag and error text. With no Name given, each member
 * serializes under its property name.
 */
using Newtonsoft.Json;
using DotNetUtils;
using AutoMapper;
using System.Runtime.Serialization;

namespace SyncInterfaces.Models {
    [DataContract]
    public class PhysicalConnectionPermission {
        [DataMember]
        public string location_uuid {
            get;
            set;
        }

        [DataMember]
        public string filename {
            get;
            set;
        }

        [DataMember]
        public string connection_permissions {
            get;
            set;
        }

        [DataMember]
        public bool has_error {
            get;
            set;
        }

        [DataMember]
        public string error_info {
            get;
            set;
        }
    }
}
