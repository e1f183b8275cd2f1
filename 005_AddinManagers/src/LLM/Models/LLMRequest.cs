/*
 * Request, conversation and response shapes for a language model call: a prompt with its token and
 * temperature limits, an optional system prompt with role-tagged messages, and a response that
 * carries either the content with model, id, timing and token counts, or an error message.
 */
using System.Collections.Generic;
using System;

namespace AddinManagers.LLM.Models
{
    public class LLMRequest
    {
        /// <summary>
        /// MaxTokens and Temperature start at 0 until set.
        /// </summary>
        public LLMRequest(string prompt)
        {
            Prompt = prompt;
        }

        public string Prompt { get; set; }

        public int MaxTokens { get; set; }

        public double Temperature { get; set; }
    }

    public class LLMMessage
    {
        public string Role { get; set; }

        public string Content { get; set; }
    }

    /// <summary>
    /// The system prompt and the messages sent along with a prompt, in the order they were added.
    /// </summary>
    public class LLMContext
    {
        public string SystemPrompt { get; set; }

        /// <summary>
        /// Created once with no setter, so the list itself can't be replaced, only filled.
        /// </summary>
        public List<LLMMessage> Messages { get; } = new List<LLMMessage>();

        public void AddMessage(string role, string content)
        {
            Messages.Add(new LLMMessage { Role = role, Content = content });
        }
    }

    public class LLMResponse
    {
        public bool IsSuccess { get; set; }

        public string Content { get; set; }

        public string ErrorMessage { get; set; }

        public string Model { get; set; }

        public string RequestId { get; set; }

        public TimeSpan ResponseTime { get; set; }

        /// <summary>
        /// Token counts stay null until set, unlike zero.
        /// </summary>
        public int? TotalTokens { get; set; }

        public int? PromptTokens { get; set; }

        public int? CompletionTokens { get; set; }

        public static LLMResponse Error(string message)
        {
            return new LLMResponse { IsSuccess = false, ErrorMessage = message };
        }
    }
}
