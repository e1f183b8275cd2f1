/*
 * Takes a snapshot of the three document GUIDs and later writes them back onto the server data and
 * the running document. Restore also writes two of the GUIDs to custom properties and saves only
 * when wasSaved is true.
 */
using System.Collections.Generic;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;

namespace AddinManagers.Managers
{
    internal sealed class ConnectGuids
    {
        private ConnectGuids(string documentGuid, string documentVersionGuid, string prevDocumentVersionGuid)
        {
            DocumentGuid = documentGuid;
            DocumentVersionGuid = documentVersionGuid;
            PrevDocumentVersionGuid = prevDocumentVersionGuid;
        }

        public string DocumentGuid { get; }
        public string DocumentVersionGuid { get; }
        public string PrevDocumentVersionGuid { get; }

        /// <summary>
        /// Only the document and version GUIDs are checked; the previous-version GUID may be blank.
        /// </summary>
        public bool IsEmpty => DocumentGuid.IsNullOrWhiteSpace() || DocumentVersionGuid.IsNullOrWhiteSpace();

        public static ConnectGuids Capture(ManagedFileServerData excelData)
        {
            return new ConnectGuids(excelData.DocumentGuid, excelData.DocumentVersionGuid, excelData.PrevDocumentVersionGuid);
        }

        /// <summary>
        /// When excelData is null, only the custom properties are written. The previous-version
        /// GUID is never written to them.
        /// </summary>
        public static bool Restore(IRunningAppContextArgs runningApp, ManagedFileServerData excelData, ConnectGuids previous, bool wasSaved)
        {
            if (excelData != null)
            {
                excelData.DocumentGuid = previous.DocumentGuid;
                excelData.DocumentVersionGuid = previous.DocumentVersionGuid;
                excelData.PrevDocumentVersionGuid = previous.PrevDocumentVersionGuid;
            }

            runningApp.SetCustomProperties(new Dictionary<string, string>
            {
                { "dr_document_master", previous.DocumentGuid },
                { "dr_document", previous.DocumentVersionGuid }
            });
            // Short-circuit: Save runs only when wasSaved is true, and its result becomes the
            // return value.
            return !wasSaved || runningApp.Save();
        }
    }
}
