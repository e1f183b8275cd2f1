/*
 * Plain data shapes for a forecast call: the request with its history values, number of points and
 * method; the route's JSON answer, whose snake_case member names map by attribute; and the result
 * handed back, which carries either the forecast or an error message, told apart by IsSuccess.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AddinManagers.LLM.Models
{
    public class ForecastContext
    {
        public string Company { get; set; }

        public string Department { get; set; }

        public string Metric { get; set; }
    }

    public class ForecastRequest
    {
        public List<double> HistoricalData { get; set; }

        public int ForecastPoints { get; set; }

        public string Method { get; set; }

        public ForecastContext DrContext { get; set; }
    }

    /// <summary>
    /// The forecast route's answer as sent; missing members stay null.
    /// </summary>
    public class ForecastApiResponse
    {
        [JsonProperty("forecast_data")]
        public List<double> ForecastData { get; set; }

        [JsonProperty("forecast_points")]
        public int? ForecastPoints { get; set; }

        [JsonProperty("method")]
        public string Method { get; set; }
    }

    public class ForecastResponse
    {
        public bool IsSuccess { get; set; }

        public List<double> ForecastData { get; set; }

        public int ForecastPoints { get; set; }

        public string Method { get; set; }

        public string ErrorMessage { get; set; }

        public TimeSpan ResponseTime { get; set; }

        /// <summary>
        /// Builds a success result; ErrorMessage stays null and ResponseTime stays zero until set
        /// afterwards.
        /// </summary>
        public static ForecastResponse Success(List<double> forecastData, int forecastPoints, string method)
        {
            return new ForecastResponse { IsSuccess = true, ForecastData = forecastData, ForecastPoints = forecastPoints, Method = method };
        }

        /// <summary>
        /// Builds a failure; ForecastData stays null and ForecastPoints 0, so read them only when
        /// IsSuccess is true.
        /// </summary>
        public static ForecastResponse Error(string message)
        {
            return new ForecastResponse { IsSuccess = false, ErrorMessage = message };
        }
    }
}
