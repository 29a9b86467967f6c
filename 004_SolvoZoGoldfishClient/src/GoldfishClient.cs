/*
 * Sends recorded audio to a speech relay over HTTP and turns the reply into nested transcript
 * objects. Recognise base64-encodes the audio and passes the cloud id and token as query
 * parameters. It posts the recognition config and the audio together as one JSON body, then
 * decodes the reply into SpeechResult, which holds results that each hold ranked alternatives. It
 * returns null when the reply is empty, the status is not a success, or the request fails or times
 * out.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Net.Http.Formatting;
using System.Text;
using System.Windows.Controls;
using SolvoZo.Betta;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Cloud;
using SolvoZo.SMS.Error;
using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// One candidate transcript, with the confidence score the service gave it.
    /// </summary>
    public class SpeechRecognitionAlternative
	{
		[JsonProperty("transcript")]
		public string transcript { get; set; }
		[JsonProperty("confidence")]
		public float confidence { get; set; }
	}

	public class SpeechRecognitionResult
	{
		[JsonProperty("alternatives")]
		public SpeechRecognitionAlternative[] alternatives { get; set; }
	}

	public class SpeechResult
	{
		[JsonProperty("results")]
		public SpeechRecognitionResult[] results { get; set; }
	}

	public class RecognitionConfig
	{
		public string Encoding { get; set; }
		public int SampleRate { get; set; }
		public string CultureInfo { get; set; }
		public bool ProfanityFilter { get; set; }
		public int MaxAlternatives { get; set; }
		public string[] Phrases { get; set; }
	}

	public static class SpeechClient
	{
		/// <summary>
		/// Base address for the relay; the query string built below is resolved against it as a
		/// relative URI.
		/// </summary>
		private const string RELAY_URL = "https://speechrelay.example/api/SpeechApiRelay";
		private const string LOGGER_CATEGORY_ERROR = "Error.SpeechClient";
		private const string LOGGER_CATEGORY_INFO = "Information.SpeechClient";

		public static async Task<SpeechResult> Recognise(RecognitionConfig config, byte[] audioData, string cloudId, string cloudToken)
		{
			string encodedAudio = Convert.ToBase64String(audioData);

			string paramaters = "?i=" + cloudId + "&t=" + cloudToken;

			Logger.Information(LOGGER_CATEGORY_INFO, "Speech API", "VoiceTag auto-fill used");

			// The property names of this anonymous object become the JSON keys, so the config
			// fields keep their own names, Phrases is nested under SpeechContext, and the audio
			// goes out as encodedAudio.
			var content = new
			{
				config = new { config.Encoding, config.SampleRate, config.CultureInfo, config.ProfanityFilter, config.MaxAlternatives, SpeechContext = new { config.Phrases } },
				audio = new { encodedAudio }
			};

			try
			{
				using (HttpClient client = new HttpClient())
				{
					client.BaseAddress = new Uri(RELAY_URL);
					client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

					// A relative URI made only of a query string keeps the base path, so the post
					// goes to the relay URL with i and t added.
					HttpResponseMessage response = await client.PostAsJsonAsync(paramaters, content);

					if (response.IsSuccessStatusCode)
					{
						using (Stream responseStream = await response.Content.ReadAsStreamAsync())
						using (StreamReader readStream = new StreamReader(responseStream, Encoding.UTF8))
						{
							// The body is read as a JSON string literal and is decoded twice:
							// first to its text, then that text to SpeechResult.
							var json = JsonConvert.DeserializeObject<string>(readStream.ReadToEnd());

							// Only this exact text, with its trailing newline, counts as no
							// results.
							if (json == "{}\n")
							{
								Logger.Information(LOGGER_CATEGORY_INFO, "Speech API", "No results back from speech api");
								return null;
							}
							return JsonConvert.DeserializeObject<SpeechResult>(json);
						}
					}
					else
					{
						Logger.Error(LOGGER_CATEGORY_ERROR, "Speech API", "Azure funtion returned: " + response.StatusCode);
					}
				}
			}
			catch (HttpRequestException e)
			{
				Logger.Error(e, LOGGER_CATEGORY_ERROR, "Speech API", "Failed to communicate with azure function");
			}
			catch (TaskCanceledException e)
			{
				Logger.Error(e, LOGGER_CATEGORY_ERROR, "Speech API", "Failed to communicate with azure function");
			}
			// Reached after a non-success status or a caught request or timeout error; any other
			// exception type propagates to the caller.
			return null;
		}
	}
}
