using System;
using System.Security.Cryptography;
using System.Text;

namespace TelteBex.Models
{
    /// <summary>
    /// Tracks individual AI forecast requests and responses by Query ID
    /// Similar to AIQueryData but for forecast operations with numerical data
    /// </summary>
    public class AIForecastData
    {
        /// <summary>
        /// Unique identifier for this forecast query (combination of data + parameters)
        /// </summary>
        public string QueryId { get; set; }

        /// <summary>
        /// Excel named range containing the input data for forecasting
        /// </summary>
        public string NamedRange { get; set; }

        /// <summary>
        /// Hash of the input data to detect changes
        /// </summary>
        public string InputDataHash { get; set; }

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
        /// Input array (historical data)
        /// </summary>
        public object[,] InputArray { get; set; }

        /// <summary>
        /// Result array (forecasted values)
        /// </summary>
        public object[,] ResultArray { get; set; }

        /// <summary>
        /// Status of the forecast, initially "calculating..."
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Number of predictions to generate (p parameter)
        /// </summary>
        public int PredictionCount { get; set; }

        /// <summary>
        /// Forecasting method/model to use
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// Original orientation of the data (true if horizontal/single row)
        /// </summary>
        public bool IsHorizontal { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public AIForecastData()
        {
            Timestamp = DateTime.UtcNow;
            Status = "calculating...";
        }

        /// <summary>
        /// Constructor for creating new forecast query
        /// </summary>
        public AIForecastData(string namedRange, object[,] inputArray, int predictionCount, string method) : this()
        {
            NamedRange = namedRange;
            InputArray = inputArray;
            PredictionCount = predictionCount;
            Method = method;
            
            // Detect orientation
            if (inputArray != null)
            {
                // Rank 2 is assumed: GetLength(1) throws on any other rank, so a 1-D array cannot
                // reach this point.
                int rows = inputArray.GetLength(0);
                int cols = inputArray.GetLength(1);
                // A single cell (1x1) or a single column is treated as vertical; only one row with
                // two or more columns counts as horizontal.
                IsHorizontal = (rows == 1 && cols > 1);
            }
            
            // Generate hash and query ID
            InputDataHash = GenerateDataHash(inputArray);
            // A null method is hashed as "ARIMA", so null and "ARIMA" give the same ID while
            // Method itself stays null.
            string parametersHash = GenerateParametersHash(predictionCount, method);
            // A null input array gives an empty data hash, which makes QueryId empty as well.
            QueryId = GenerateQueryId(InputDataHash, parametersHash);
        }

        /// <summary>
        /// Generates a hash from the input data array
        /// </summary>
        public static string GenerateDataHash(object[,] inputArray)
        {
            // Returns an empty string rather than a hash, so callers can tell that no data was
            // given.
            if (inputArray == null)
                return string.Empty;

            var sb = new StringBuilder();
            int rows = inputArray.GetLength(0);
            int cols = inputArray.GetLength(1);

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    object value = inputArray[r, c];
                    // A null cell and a cell whose ToString() is empty add the same text, so they
                    // hash alike.
                    if (value != null)
                    {
                        // ToString() uses the current culture, so the same doubles can hash
                        // differently on machines with other number formats.
                        sb.Append(value.ToString());
                    }
                    // The separator after every cell and the newline after every row keep the
                    // shape in the hash. For example, [1,23] and [12,3] give "1|23|\n" and
                    // "12|3|\n".
                    sb.Append("|");
                }
                sb.Append("\n");
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                byte[] hash = sha256.ComputeHash(bytes);
                // The result is 64 lowercase hex characters. The other hash methods use the same
                // format, so the strings compare equal across them.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Generates a hash from forecast parameters
        /// </summary>
        public static string GenerateParametersHash(int predictionCount, string method)
        {
            // For example, 5 predictions with a null method give "5|ARIMA".
            string parametersString = $"{predictionCount}|{method ?? "ARIMA"}";
            
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(parametersString);
                byte[] hash = sha256.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Generates a unique Query ID from data hash and parameters hash
        /// </summary>
        public static string GenerateQueryId(string dataHash, string parametersHash)
        {
            // Either part being empty means there is nothing to identify, so an empty ID is
            // returned instead of hashing a partial key.
            if (string.IsNullOrWhiteSpace(dataHash) || string.IsNullOrWhiteSpace(parametersHash))
                return string.Empty;

            // The separator keeps the two parts distinct; both are fixed-length hex, so the split
            // is unambiguous.
            string combined = $"{dataHash}|{parametersHash}";

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(combined);
                byte[] hash = sha256.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
