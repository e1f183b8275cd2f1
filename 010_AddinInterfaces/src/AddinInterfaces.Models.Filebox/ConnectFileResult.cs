using System.Net;

namespace AddinInterfaces.Models.Filebox
{
    /// <summary>
    /// The outcome of a connect: the new document's id, or where and how it failed.
    /// </summary>
    public class ConnectFileResult
    {
        public bool Connected { get; private set; }
        public int DocumentId { get; private set; }
        public ConnectFileFailure Failure { get; private set; }
        public HttpStatusCode? HttpCode { get; private set; }
        public string ServerError { get; private set; }
        public string ServerErrorCode { get; private set; }
        public bool IdentityRestoreFailed { get; private set; }

        /// <summary>
        /// True when nothing can have been created on the server: the request never went out, or
        /// the server answered with an error status.
        /// </summary>
        public bool RetrySafe => !Connected && !IdentityRestoreFailed && Failure != ConnectFileFailure.Exception
                                 && !(HttpCode.HasValue && (int)HttpCode.Value >= 200 && (int)HttpCode.Value <= 299);

        public static ConnectFileResult Success(int documentId)
            => new ConnectFileResult { Connected = true, DocumentId = documentId };

        public static ConnectFileResult Failed(ConnectFileFailure failure)
            => new ConnectFileResult { Failure = failure };

        public static ConnectFileResult Rejected(HttpStatusCode? httpCode, string serverError, int documentId, string serverErrorCode)
            => new ConnectFileResult
            {
                Failure = ConnectFileFailure.Rejected, HttpCode = httpCode, ServerError = serverError,
                DocumentId = documentId, ServerErrorCode = serverErrorCode
            };

        public void MarkIdentityRestoreFailed() => IdentityRestoreFailed = true;
    }
}
