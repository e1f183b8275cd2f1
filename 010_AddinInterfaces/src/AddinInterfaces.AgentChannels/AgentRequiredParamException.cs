using System;

namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// A parameter of an agent command is missing or malformed; the message names it, so the
    /// agent can correct its request.
    /// </summary>
    public class AgentRequiredParamException : Exception
    {
        public string ParamName { get; }

        public AgentRequiredParamException(string paramName, string message = null)
            : base($"{paramName}: {message ?? "required"}")
        {
            ParamName = paramName;
        }
    }
}
