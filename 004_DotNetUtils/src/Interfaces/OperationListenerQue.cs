/*
 * Three contracts. One logs messages at four levels with an optional parameter. One holds attempt,
 * success and failure times per URL, where null is allowed. One reports the begin, success or
 * failure of an operation by URL and returns its status.
 */
using System;

namespace DotNetUtils.Interfaces;

public interface ILogEventNotify
{
	void LogDebug(string message, object    param = null);
	void LogInfo(string  message,  object    param = null);
	void LogWarn(string  message,  object    param = null);
	void LogError(string message,  object    param = null);
}

public interface IOperationStatus
{
	string    Url { get; set; }
	DateTime? LastAttempt { get; set; }
	DateTime? LastSuccessAttempt { get; set; }
	DateTime? LastFailAttempt { get; set; }
}

public interface IOperationsNotify
{
	void            Begin(string url);
	void            Success(string url);
	void            Fail(string url);
	IOperationStatus Get(string url);
}
