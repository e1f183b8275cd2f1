namespace AddinManagers.LLM.Models
{
    /// <summary>
    /// Settings shared by every LLM provider.
    /// </summary>
    public class LLMConfiguration
    {
        public int MaxTokens { get; set; }

        public double Temperature { get; set; }

        public int TimeoutSeconds { get; set; } = 60;
    }

    /// <summary>
    /// The product's AI service; its address is the backend host from the app's config settings.
    /// </summary>
    public class AIServiceConfiguration : LLMConfiguration
    {
    }

    /// <summary>
    /// The prompt service; BaseUrl is given by whoever initializes it.
    /// </summary>
    public class LangFuseConfiguration
    {
        public string BaseUrl { get; set; }

        public string PublicKey { get; set; }

        public string SecretKey { get; set; }

        public int TimeoutSeconds { get; set; } = 30;

        public bool EnableLogging { get; set; }
    }
}
