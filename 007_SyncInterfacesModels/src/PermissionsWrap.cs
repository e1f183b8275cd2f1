/*
 * Wraps a list of permission strings in a data contract that serializes the list under the key
 * "permissions".
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using DotNetUtils;
using AutoMapper;
using System.Runtime.Serialization;

namespace SyncInterfaces.Models {
    [DataContract]
    public class PermissionsWrap {
        [DataMember(Name = "permissions")]
        public List<string> permissions {
            get;
            set;
        }
    }
}
