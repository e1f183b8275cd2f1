using System;
using System.Security.Cryptography;
using System.Text;

namespace TelteBex.Models
{
    /// <summary>
    /// Tracks individual AI queries and responses by Query ID
    /// </summary>
    public class AIQueryData
    {
        /// <summary>
        /// Unique identifier for this query (based on prompt content)
        /// </summary>
        public string QueryId { get; set; }

        /// <summary>
        /// The prompt/question being asked to the AI
        /// </summary>
        public string Prompt { get; set; }

        /// <summary>
        /// Optional data array associated with this query
        /// </summary>
        public string[] DataArray { get; set; }

        /// <summary>
        /// Timestamp when this query was created
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Cell address where the formula is placed
        /// </summary>
        public string CellAddress { get; set; }
        
        /// <summary>
        /// File name context for this query
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The AI's response to the prompt (populated after API call)
        /// </summary>
        public string Answer { get; set; }


        // Properties to hold local path & backend file ID:
        public string LocalFilePath { get; set; }
        /// <summary>
        /// Neither field is set by any constructor, and neither affects QueryId.
        /// </summary>
        public string FileId { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public AIQueryData()
        {
            Timestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Constructor that auto-generates Query ID from prompt
        /// </summary>
        public AIQueryData(string prompt) : this()
        {
            Prompt = prompt;
            // Whitespace-only or null prompts give an empty QueryId, which is not a hash.
            QueryId = GenerateQueryId(prompt);
        }

        /// <summary>
        /// Constructor with explicit Query ID
        /// </summary>
        public AIQueryData(string queryId, string prompt) : this()
        {
            // The given ID is stored as is, with no check that it matches GenerateQueryId(prompt).
            QueryId = queryId;
            Prompt = prompt;
        }

        /// <summary>
        /// Generates a unique Query ID from the prompt using SHA256 hash
        /// </summary>
        /// <param name="prompt">The prompt text</param>
        /// <returns>SHA256 hash of the prompt</returns>
        public static string GenerateQueryId(string prompt)
        {
            // A null or blank prompt returns empty so that all blank prompts do not share one real
            // hash.
            if (string.IsNullOrWhiteSpace(prompt))
                return string.Empty;

            using (SHA256 sha256 = SHA256.Create())
            {
                // Trimming makes "abc" and "  abc " share an ID. Case and inner spacing still
                // count, and DataArray is not part of the hash.
                byte[] bytes = Encoding.UTF8.GetBytes(prompt.Trim());
                byte[] hash = sha256.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
