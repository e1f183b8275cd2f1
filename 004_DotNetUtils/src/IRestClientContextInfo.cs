/*
 * Two settable flags, one about overriding call logging and one about retrying on HTTP 404.
 */
namespace DotNetUtils;

public interface IRestClientContextInfo
{
	bool OverrideLogCalls { get; set; }
	bool RetryOn404       { get; set; }
}
