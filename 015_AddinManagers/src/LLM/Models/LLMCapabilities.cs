namespace AddinManagers.LLM.Models
{
    /// <summary>
    /// LLM service capabilities
    /// </summary>
    public class LLMCapabilities
    {
        /// <summary>
        /// Supports streaming responses
        /// </summary>
        public bool SupportsStreaming { get; set; }

        /// <summary>
        /// Supports function calling
        /// </summary>
        public bool SupportsFunctionCalling { get; set; }

        /// <summary>
        /// Supports image input
        /// </summary>
        public bool SupportsImageInput { get; set; }

        /// <summary>
        /// Supports multiple messages
        /// </summary>
        public bool SupportsMultipleMessages { get; set; }

        /// <summary>
        /// Maximum token limit
        /// </summary>
        public int MaxTokenLimit { get; set; }

        /// <summary>
        /// Maximum context length
        /// </summary>
        public int MaxContextLength { get; set; }

        /// <summary>
        /// Supported models
        /// </summary>
        public string[] SupportedModels { get; set; }

        /// <summary>
        /// Default temperature
        /// </summary>
        public double DefaultTemperature { get; set; }

        /// <summary>
        /// Constructor with default values
        /// </summary>
        public LLMCapabilities()
        {
            // These defaults apply only when a provider leaves the properties unset. Note that the
            // default context of 8192 is larger than the default token limit of 4096.
            DefaultTemperature = 0.7;
            MaxTokenLimit = 4096;
            MaxContextLength = 8192;
            // An empty array rather than null lets callers enumerate the supported models without
            // a null check.
            SupportedModels = new string[0];
        }
    }
}
